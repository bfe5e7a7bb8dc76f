using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.VeriStand.SystemStorage;
using NationalInstruments.VeriStand.SystemStorage.Utilities;

namespace NationalInstruments.VeriStand.Compiler
{
    /// <summary>
    /// This is top level cache of all the dynamic variables at a Target Level. This method was chosen as the unit of
    /// caching indexing is Target Type unique.
    /// </summary>
    public class DynamicDataCache
    {
        /// <summary>
        /// Available ID for new session. When this is exhausted, type wrap around to zero.
        /// </summary>
        private ulong m_nextAvailableID;

        /// <summary>
        /// This dictionary contains the list of Target Level Cache for Dynamic Variables
        /// </summary>
        private Dictionary<TargetType, TargetDynamicDataTable> m_dynamicTable;

        /// <summary>
        /// This dictionary tells us if a session id is still active. If so, what are the targets that own the sharing
        /// session.
        /// </summary>
        private Dictionary<ulong, HashSet<TargetType>> m_sessionMap;
      
        /// <summary>
        /// Pre-increments, so the first ID is 1. On reaching ulong.MaxValue the counter wraps to 0,
        /// so MaxValue is never handed out and 0 is issued once after the wrap.
        /// </summary>
        private ulong GetNextSessionID()
        {
            m_nextAvailableID++;
            if (m_nextAvailableID == ulong.MaxValue)
            {
                m_nextAvailableID = 0;
            }
            return m_nextAvailableID;
        }

        /// <summary>
        /// This is the constructor of Dynamix Data Cache
        /// </summary>
        public DynamicDataCache(TargetType[] targetsWithDataSharingSupport, int dynamicDataSize)
        {
            // One table per target that supports sharing, all with the same dynamicDataSize. A
            // duplicate target in the array makes Dictionary.Add throw ArgumentException.
            m_dynamicTable = new Dictionary<TargetType, TargetDynamicDataTable>();
            foreach (TargetType supportedTarget in targetsWithDataSharingSupport)
            {
                m_dynamicTable.Add(supportedTarget, new TargetDynamicDataTable(supportedTarget, dynamicDataSize));
            }
            m_nextAvailableID = 0;
            m_sessionMap = new Dictionary<ulong, HashSet<TargetType>>();
        }

        /// <summary>
        /// Returns -1 when the data source does not resolve to a channel or the referencing node's
        /// owning target has no sharing table. Takes the same lock as registration so it never
        /// reads a table mid-update.
        /// </summary>
        public int LookupDynamicDataOffset(BaseNodeType referencingNode, BaseNodeType dataSource)
        {
            lock (m_sessionMap)
            {
                ChannelType dataChannelForSource = NodeLookup.ResolveToAChannel(dataSource);
                TargetType owningTarget = NodeLookup.GetOwningTarget(referencingNode) as TargetType;
                if (dataChannelForSource != null && owningTarget != null && m_dynamicTable.ContainsKey(owningTarget))
                {
                    return m_dynamicTable[owningTarget].LookupChannelDynamicDataOffset(dataChannelForSource);
                }
                else
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// referencingNodes pairs with dataSources by position and must have at least as many
        /// entries. Each pair exports from the data source's target and imports into the
        /// referencing node's target. A session ID is consumed even when registration fails.
        /// </summary>
        public Error RegisterDynamicSharing(
            BaseNodeType[] referencingNodes, 
            BaseNodeType[] dataSources,
            out ulong sessionID,
            out int[] localEUIndexes,
            out DynamicRegistrationCollection[] newExportList, 
            out DynamicRegistrationCollection[] newImportList
            )
        {
            lock (m_sessionMap)
            {
                Dictionary<TargetType, DynamicRegistrationCollection> localExportDic = new Dictionary<TargetType, DynamicRegistrationCollection>();
                Dictionary<TargetType, DynamicRegistrationCollection> localImportDic = new Dictionary<TargetType, DynamicRegistrationCollection>();
                // Pairs within the same target are skipped below, so their entries keep the value
                // 0.
                localEUIndexes = new int[dataSources.Length];
                sessionID = GetNextSessionID();

                HashSet<TargetType> targetInSession = new HashSet<TargetType>();
                try
                {
                    for (int i = 0; i < dataSources.Length; i++)
                    {
                        ChannelType dataSourceChannel = NodeLookup.ResolveToAChannel(dataSources[i]);
                        if (dataSourceChannel == null)
                        {
                            throw new ProcessChannelException(ErrorCode.SentinelError, "Dynamic data mapping require a channel for data source");
                        }
                        TargetType importTarget = NodeLookup.GetOwningTarget(referencingNodes[i]) as TargetType;
                        TargetType exportTarget = NodeLookup.GetOwningTarget(dataSources[i]) as TargetType;

                        // A pair whose targets lack a sharing table aborts the whole registration
                        // and rolls back the pairs already registered.
                        if (importTarget == null || exportTarget == null || !m_dynamicTable.ContainsKey(importTarget) || !m_dynamicTable.ContainsKey(exportTarget))
                        {
                            throw new ProcessChannelException(ErrorCode.DynamicDataNotSupportedInTarget, "Target(s) does not have data sharing support");
                        }

                        // We do not allow dynamic sharing within the same target because the current rtEngineAPI does not have an API for application layer to retrieve multiple mapping. 
                        // It only allows the application layer to retrieve the first mapping. There is no way to mix and match some dynamic variable mapping to External Engine and some to the local EU.
                        if (importTarget != null && exportTarget != null && importTarget != exportTarget)
                        {
                            // register in dynamic table for data sharing
                            TargetDynamicDataTable exportTable = m_dynamicTable[exportTarget];
                            bool newSharingCreatedAtExportTarget = false;
                            exportTable.RegisterExportChannelSession(dataSourceChannel, sessionID, out newSharingCreatedAtExportTarget);
                            // Only the first session sharing a channel from a target reports it as
                            // new. The returned export list therefore holds only channels needing
                            // new setup, grouped per target.
                            if (newSharingCreatedAtExportTarget)
                            {
                                // if this is a new export, need to return a new data structure to store the export data
                                DynamicRegistrationCollection newExportCollection = null;
                                if (!localExportDic.TryGetValue(exportTarget, out newExportCollection))
                                {
                                    newExportCollection = new DynamicRegistrationCollection(exportTarget);
                                    localExportDic.Add(exportTarget, newExportCollection);
                                }
                                newExportCollection.AddChannelToList(dataSourceChannel);
                            }

                            // register in session map for data cleanup
                            targetInSession.Add(exportTarget);

                            TargetDynamicDataTable importTable = m_dynamicTable[importTarget];
                            bool newSharingCreatedAtImportTarget = false;
                            // The returned local index goes into localEUIndexes. For a new import
                            // it is also stored alongside the channel in the import collection.
                            localEUIndexes[i] = importTable.ImportChannelFromOtherTarget(sessionID, dataSourceChannel, out newSharingCreatedAtImportTarget);
                            if (newSharingCreatedAtImportTarget)
                            {
                                // if this is a new import, need to return a new data structure to store the import result
                                DynamicRegistrationCollection newImportCollection = null;
                                if (!localImportDic.TryGetValue(importTarget, out newImportCollection))
                                {
                                    newImportCollection = new DynamicRegistrationCollection(importTarget);
                                    localImportDic.Add(importTarget, newImportCollection);
                                }
                                newImportCollection.AddChannelToList(dataSourceChannel, localEUIndexes[i]);
                            }

                            // register in session map for data cleanup
                            targetInSession.Add(importTarget);
                        }
                    }
                    // The session enters the map only after every pair has succeeded, so a failed
                    // session never appears there.
                    m_sessionMap.Add(sessionID, targetInSession);
                    newExportList = localExportDic.Values.ToArray();
                    newImportList = localImportDic.Values.ToArray();
                    return Error.NoError;
                }
                catch (ProcessChannelException ex)
                {
                    // unregister whatever possibly registered to return error
                    newExportList = new DynamicRegistrationCollection[0];
                    // On failure both out lists are empty. The session is removed from every
                    // touched table, exports first and then imports, and the exception's error
                    // code and message are returned.
                    newImportList = new DynamicRegistrationCollection[0];
                    foreach (TargetType modifiedTarget in targetInSession)
                    {
                        m_dynamicTable[modifiedTarget].UnregisterExportChannelSession(sessionID);
                    }
                    foreach (TargetType modifiedTarget in targetInSession)
                    {
                        m_dynamicTable[modifiedTarget].UnImportChannelFromOtherTarget(sessionID);
                    }
                    return new Error(ex.ErrCode, ex.Message);
                }
            }
        }

        /// <summary>
        /// Unknown or already removed session IDs give two empty arrays. Targets with nothing freed
        /// for the session produce no collection.
        /// </summary>
        public void UnRegisterDynamicSharing(ulong sessionID, out DynamicRegistrationCollection[] unexportArray, out DynamicRegistrationCollection[] unimportArray)
        {
            List<DynamicRegistrationCollection> exportList = new List<DynamicRegistrationCollection>();
            List<DynamicRegistrationCollection> importList = new List<DynamicRegistrationCollection>();

            lock (m_sessionMap)
            {
                HashSet<TargetType> targetToClean = null;
                if (m_sessionMap.TryGetValue(sessionID, out targetToClean))
                {
                    foreach (TargetType target in targetToClean)
                    {
                        TargetDynamicDataTable targetTable = m_dynamicTable[target];
                        List<ChannelType> exportChannels = targetTable.UnregisterExportChannelSession(sessionID);
                        // The export channels are those which have been marked through the DataSharingServer while the 
                        // dynamic variables are being registered.
                        if (exportChannels.Count > 0)
                        {
                            // Export collections carry channels only; their ChannelsImportOffset
                            // is empty.
                            exportList.Add(new DynamicRegistrationCollection(target, exportChannels));
                        }

                        // The import channels are those which have been marked with the session manager to free up their ID.
                        // The exported data for a particular ID is freed up from the shared memory.
                        List<KeyValuePair<ChannelType, int>> importChannels = targetTable.UnImportChannelFromOtherTarget(sessionID);
                        // Import collections pair each channel with its local index, in the order
                        // the table returned them.
                        if (importChannels.Count > 0)
                        {
                            DynamicRegistrationCollection importCollection = new DynamicRegistrationCollection(target);
                            foreach (KeyValuePair<ChannelType, int> channelPair in importChannels)
                            {
                                importCollection.AddChannelToList(channelPair.Key, channelPair.Value);
                            }
                            importList.Add(importCollection);
                        }
                    }
                    m_sessionMap.Remove(sessionID);
                }
            }
            unexportArray = exportList.ToArray();
            unimportArray = importList.ToArray();
        }

        /// <summary>
        /// Clears every target table and forgets all sessions. The ID counter is not reset, so
        /// later session IDs keep increasing.
        /// </summary>
        public void ResetDynamicSharing()
        {
            lock (m_sessionMap)
            {
                foreach (var target2channelMap in m_dynamicTable)
                {
                    target2channelMap.Value.ResetMap();
                }
                m_sessionMap.Clear();
            }
        }        
    }    

    /// <summary>
    /// Per-target channel list returned from registration and unregistration. For import
    /// collections, Channels and ChannelsImportOffset are parallel; export collections leave the
    /// offsets empty.
    /// </summary>
    public class DynamicRegistrationCollection
    {
        private TargetType m_target;
        private List<ChannelType> m_channels;
        private List<int> m_channelsImportOffset;

        internal DynamicRegistrationCollection(TargetType target)
        {
            m_target = target;
            m_channels = new List<ChannelType>();
            m_channelsImportOffset = new List<int>();
        }

        internal DynamicRegistrationCollection(TargetType target, List<ChannelType> channels)
        {
            m_target = target;
            // Copies the list so later changes by the caller do not affect the collection.
            m_channels = new List<ChannelType>(channels);
            m_channelsImportOffset = new List<int>();
        }

        internal void AddChannelToList(ChannelType channel)
        {
            m_channels.Add(channel);
        }

        internal void AddChannelToList(ChannelType channel, int importOffset)
        {
            m_channels.Add(channel);
            m_channelsImportOffset.Add(importOffset);
        }

        /// <summary>
        /// Adds channels without offsets. Using this or the single-channel overload together with
        /// the offset overload breaks the pairing of Channels with ChannelsImportOffset.
        /// </summary>
        internal void AddChannelToList(List<ChannelType> channelList)
        {
            m_channels.AddRange(channelList);
        }

        public TargetType Target
        {
            get
            {
                return m_target;
            }
        }

        /// <summary>
        /// Returns a new array on each call, so changing it does not affect the collection.
        /// </summary>
        public ChannelType[] Channels
        {
            get
            {
                return m_channels.ToArray();
            }
        }

        public int[] ChannelsImportOffset
        {
            get
            {
                return m_channelsImportOffset.ToArray();
            }
        }
    }

    /// <summary>
    /// Carries an ErrorCode so RegisterDynamicSharing can turn a failure into an Error with the
    /// same code.
    /// </summary>
    internal class ProcessChannelException : Exception
    {
        private ErrorCode m_errCode;

        internal ProcessChannelException(ErrorCode errorCode, string errorMessage)
            : base(errorMessage)
        {
            m_errCode = errorCode;
        }

        internal ErrorCode ErrCode
        {
            get
            {
                return m_errCode;
            }
        }
    }
}
