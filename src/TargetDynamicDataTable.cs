using System;
using System.Collections.Generic;
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.Compiler
{
    /// <summary>
    /// Keeps track of the mapping between dynamic data table index and channels in the Dynamic data table.
    /// </summary>
    class TargetDynamicDataTable
    {
        TargetType m_target;
        DynamicMapTable[] m_table;
        Dictionary<ChannelType, int> m_ImportChannelLookup;
        Dictionary<ulong, HashSet<ChannelType>> m_ImportSessionIDMap;
        Dictionary<ChannelType, HashSet<ulong>> m_ExportChannelLookup;
        Dictionary<ulong, HashSet<ChannelType>> m_ExportSessionIDMap;

        private class DynamicMapTable
        {
            internal DynamicMapTable()
            {
                m_sessionIDs = new HashSet<ulong>();
            }

            internal ChannelType m_channel;
            /// <summary>
            /// Sessions using this slot; the slot is released only when the last one is removed.
            /// </summary>
            internal HashSet<ulong> m_sessionIDs;
            internal int m_EUOffset;
        }

        internal TargetDynamicDataTable(TargetType target, int dynamicDataSize)
        {
            Int32 dataImportSize = 0;
            Int32 targetDataSize = 0;

            m_target = target;
            m_target.GetI32Property(SystemStorageProperties.K_TARGET_DATASIZE, out targetDataSize);
            m_target.GetI32Property(SystemStorageProperties.K_TARGET_DATAIMPORTSIZE, out dataImportSize);

            // One slot per data element; a channel with DataLength n takes n consecutive slots,
            // and m_ImportChannelLookup holds its first slot.
            m_table = new DynamicMapTable[dynamicDataSize];
            // Dynamic EU offsets follow the target's own data and its imported data, e.g. data
            // size 100 and import size 20 with 4 slots give offsets 120 to 123.
            int EUOffset = targetDataSize + dataImportSize;
            for (int i = 0; i < dynamicDataSize; i++)
            {
                m_table[i] = new DynamicMapTable();
                m_table[i].m_EUOffset = EUOffset++;
            }

            m_ImportChannelLookup = new Dictionary<ChannelType, int>();
            m_ImportSessionIDMap = new Dictionary<ulong, HashSet<ChannelType>>();
            m_ExportChannelLookup = new Dictionary<ChannelType, HashSet<ulong>>();
            m_ExportSessionIDMap = new Dictionary<ulong, HashSet<ChannelType>>();
        }

        /// <summary>
        /// Adds a mapping of session ID to datasource available on a target to a map of map of session ID to datasource.
        /// </summary>
        /// <param name="map">The map to add mapping session ID to datasource on target</param>
        /// <param name="sessionID">The session ID to add</param>
        /// <param name="dataSource">The datasource available on target</param>
        private void AddToSessionIDMap(ref Dictionary<ulong, HashSet<ChannelType>> map, ulong sessionID, ChannelType dataSource)
        {
            // The channel set is created on first use for a session; adding a channel already in
            // the set has no effect.
            HashSet<ChannelType> channelSet = null;

            if (!map.TryGetValue(sessionID, out channelSet))
            {
                channelSet = new HashSet<ChannelType>();
                map.Add(sessionID, channelSet);
            }
            map[sessionID].Add(dataSource);
        }

        /// <summary>
        /// Finds the offset in dynamic data buffer for the specified datasource
        /// </summary>
        /// <param name="dataSource">The datasource to lookup</param>
        /// <returns>The offset in the dynamic data buffer</returns>
        internal Int32 LookupChannelDynamicDataOffset(ChannelType dataSource)
        {
            // m_ImportChannelLookup is the lock for all import state (table, import lookup, import
            // session map).
            lock(m_ImportChannelLookup)
            {
                Int32 index = -1;
                if (m_ImportChannelLookup.TryGetValue(dataSource, out index))
                {
                    // Returns the first slot's EU offset; -1 means the channel is not imported.
                    return m_table[index].m_EUOffset;
                }
                else
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Makes this target able to access the specified data source. Creates a new entry if one is not already found.
        /// </summary>
        /// <param name="sessionID">The session ID requesting this import</param>
        /// <param name="dataSource">The data source being imported</param>
        /// <param name="newImport">True if a new mapping had to be created</param>
        /// <returns>The starting EU offset in the dynamic data buffer for the specified datasource</returns>
        internal Int32 ImportChannelFromOtherTarget(ulong sessionID, ChannelType dataSource, out bool newImport)
        {
            Int32 index, i, length;

            lock(m_ImportChannelLookup)
            {
                newImport = false;
                index = -1;
                if (m_ImportChannelLookup.TryGetValue(dataSource, out index))
                {
                    // Every slot of the channel records the session, so removing one session
                    // leaves the mapping in place while others still use it.
                    for (i = 0; i < dataSource.DataLength; i++)
                    {
                        m_table[index + i].m_sessionIDs.Add(sessionID);
                    }
                    AddToSessionIDMap(ref m_ImportSessionIDMap, sessionID, dataSource);
                }
                else
                {
                    index = -1;
                    //Find a new location to place this data source
                    length = dataSource.DataLength;
                    // First fit: the run is placed at the first empty slot whose following slots
                    // are also empty.
                    for (i = 0; i < m_table.Length; i++)
                    {
                        if (m_table[i].m_channel == null)
                        {
                            int start = i;
                            bool found = true;
                            // The run must end inside the table, e.g. 8 slots, length 3, start 6
                            // gives 9 > 8 and throws rather than searching further.
                            if (i + length <= m_table.Length)
                            {
                                for (int j = 0; j < length; j++)
                                {
                                    if (m_table[i].m_channel != null)
                                    {
                                        found = false;
                                        break;
                                    }
                                    // The inner loop advances i, so the slots checked are start to
                                    // start + length - 1.
                                    i++;
                                }

                                if (!found)
                                    continue;

                                //Found empty location, map offset to data source
                                newImport = true;
                                for (int j = 0; j < length; j++)
                                {
                                    m_table[start + j].m_channel = dataSource;
                                    m_table[start + j].m_sessionIDs.Add(sessionID);
                                }
                                m_ImportChannelLookup.Add(dataSource, start);
                                AddToSessionIDMap(ref m_ImportSessionIDMap, sessionID, dataSource);
                                index = start;
                            }
                            else
                            {
                                //no more space for new entry
                                throw new ProcessChannelException(ErrorCode.TooManyAliasesInSystem, "Insufficient space in dynamic data sharing table size");
                            }
                            // Stop searching once the channel has been placed.
                            break;
                        }
                    }
                    //no more space for new entry
                    if (index == -1)
                        throw new ProcessChannelException(ErrorCode.TooManyAliasesInSystem, "Insufficient space in dynamic data sharing table size");
                }
                // The caller receives the EU offset of the channel's first slot.
                return m_table[index].m_EUOffset;
            }
        }

        /// <summary>
        /// Removes a session that has this target mapped as the data source
        /// </summary>
        /// <param name="sessionID">The session to unimport</param>
        /// <returns>The list of mappings that were invalid as a result of this call</returns>
        internal List<KeyValuePair<ChannelType, Int32>> UnImportChannelFromOtherTarget(ulong sessionID)
        {
            List<KeyValuePair<ChannelType, Int32>> indexList = new List<KeyValuePair<ChannelType, Int32>>();
             
            lock(m_ImportChannelLookup)
            {
                Int32 index = -1;
                HashSet<ChannelType> channelSet = null;
                if(m_ImportSessionIDMap.TryGetValue(sessionID, out channelSet))
                {
                    foreach(ChannelType channel in channelSet)
                    {
                        if(m_ImportChannelLookup.TryGetValue(channel, out index))
                        {
                            // Each slot drops the session on its own, and its channel is cleared
                            // once no session remains.
                            for(int i = 0; i < channel.DataLength; i++)
                            {
                                m_table[index+i].m_sessionIDs.Remove(sessionID);
                                if(m_table[index+i].m_sessionIDs.Count == 0)
                                {
                                    m_table[index+i].m_channel = null;
                                }
                            }
                            // The channel is reported as unmapped only when its first slot has no
                            // sessions left; the reported offset is that slot's EU offset.
                            if(m_table[index].m_sessionIDs.Count == 0)
                            {
                                m_ImportChannelLookup.Remove(channel);
                                indexList.Add(new KeyValuePair<ChannelType, Int32>(channel, m_table[index].m_EUOffset));
                            }
                        }
                    }
                    // An unknown session leaves all state unchanged and yields an empty list.
                    m_ImportSessionIDMap.Remove(sessionID);
                }
            }
            return indexList;
        }

        /// <summary>
        /// Registers a target as a datasource for the specified session
        /// </summary>
        /// <param name="channel">The datasource of the channel</param>
        /// <param name="sessionID">The session that will access the data</param>
        /// <param name="newExport">True if a new export mapping had to be created</param>
        internal void RegisterExportChannelSession(ChannelType channel, ulong sessionID, out bool newExport)
        {
            // m_ExportChannelLookup is the lock for all export state.
            lock(m_ExportChannelLookup)
            {
                newExport = false;
                HashSet<ulong> sessionSet = null;

                // newExport is true only for the first session registered on a channel;
                // registering the same session again changes nothing.
                if (!m_ExportChannelLookup.TryGetValue(channel, out sessionSet))
                {
                    sessionSet = new HashSet<ulong>();
                    m_ExportChannelLookup.Add(channel, sessionSet);
                    newExport = true;
                }
                sessionSet.Add(sessionID);
                AddToSessionIDMap(ref m_ExportSessionIDMap, sessionID, channel);
            }
        }

        /// <summary>
        /// Unregisters a target being exported to this session as a channel's datasource
        /// </summary>
        /// <param name="sessionID">The session that will no longer access the export</param>
        /// <returns>The list of mappings that were invalid as a result of this call</returns>
        internal List<ChannelType> UnregisterExportChannelSession(ulong sessionID)
        {
            List<ChannelType> unexportList = new List<ChannelType>();

            lock(m_ExportChannelLookup)
            {
                HashSet<ChannelType> channelSet = null;
                if(m_ExportSessionIDMap.TryGetValue(sessionID, out channelSet))
                {
                    foreach(ChannelType channel in channelSet)
                    {
                        m_ExportChannelLookup[channel].Remove(sessionID);
                        // The channel is reported once its last session is gone, and its entry is
                        // dropped so a later registration reports it as new again.
                        if(m_ExportChannelLookup[channel].Count == 0)
                        {
                            m_ExportChannelLookup.Remove(channel);
                            unexportList.Add(channel);
                        }
                    }
                    m_ExportSessionIDMap.Remove(sessionID);
                }
            }
            return unexportList;
        }

        internal void ResetMap()
        {
            // Both locks are taken, import first, because the reset clears import and export state
            // together.
            lock (m_ImportChannelLookup)
                lock (m_ExportChannelLookup)
                {
                    // Slot EU offsets are kept; only channel and session mappings are cleared.
                    foreach (DynamicMapTable val in m_table)
                    {
                        val.m_channel = null;
                        val.m_sessionIDs.Clear();
                    }

                    m_ImportChannelLookup.Clear();
                    m_ImportSessionIDMap.Clear();
                    m_ExportChannelLookup.Clear();
                    m_ExportSessionIDMap.Clear();
                }
        }
    }
}
