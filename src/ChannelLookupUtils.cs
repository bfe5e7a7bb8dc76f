using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using NationalInstruments.VeriStand.SystemStorage;
using NationalInstruments.VeriStand.SystemStorage.Utilities;

namespace NationalInstruments.VeriStand.Compiler
{
    /// <summary>
    /// Inspector result that carries no data; Result always returns null.
    /// </summary>
    internal class ChannelOffsetBlankResult : IInspectorResult
    {
        internal ChannelOffsetBlankResult()
        {

        }

        #region IInspectorResult Members

        public object Result()
        {
            return null;
        }

        #endregion
    }

    /// <summary>
    /// Inspector result wrapping a channel list. Result returns the same list instance it holds,
    /// not a copy.
    /// </summary>
    internal class ChannelOffsetListResult : IInspectorResult
    {
        List<ChannelType> m_chanHier;

        public List<ChannelType> ChannelHierarchy
        {
            get { return m_chanHier; }
        }

        internal ChannelOffsetListResult()
        {
            m_chanHier = new List<ChannelType>();
        }

        internal ChannelOffsetListResult(List<ChannelType> items)
        {
            // Stores the caller's list by reference, so later changes by the caller show through
            // ChannelHierarchy and Result.
            m_chanHier = items;
        }

        #region IInspectorResult Members

        public object Result()
        {
            return m_chanHier;
        }

        #endregion
    }

    /// <summary>
    /// Responsible for computing information used by Enginebuilder library to
    /// manage System Definition Channel data from external entities like Schedule, Analysis, GUI etc..
    /// </summary>
    public class ChannelLookupUtils
    {
        /// <summary>
        /// This method is used to retreive the data offset of channel from the system storage.
        /// </summary>
        /// <param name="referenceNode">Source of request - 
        /// The node from which reference is being ascertained</param>
        /// <param name="dataSource">Requested - 
        /// The node to which reference is being ascertained</param>
        public static int GetChannelDataOffset(BaseNodeType referenceNode, BaseNodeType dataSource)
        {
            // Argument null exception
            if (referenceNode == null || dataSource == null)
            {
                throw new ProcessChannelException(ErrorCode.ChannelOrSectionNotFound,
                                                     "Arguments cannot be null");
            }

            // Only the data source is alias-resolved. The reference node is used as given to find
            // its owning target.
            BaseNodeType targetNode = dataSource;

            // If there is an alias, resolve it and handle only actual channels
            if (dataSource.GetNodeType() == NodeType.Alias)
            {
                targetNode = ((AliasType)dataSource).ResolveAliasReference;
            }

            // Data source should be a resolvable channel
            if (targetNode == null)
            {
                throw new ProcessChannelException(ErrorCode.BadDataSourceReference,
                                                     "Alias " + referenceNode.NodePath + " is not referencing a channel");
            }

            // -1 is the "not found" value. It is returned when the offset property is missing,
            // when the reference node has no owning target or target index, or when the
            // import-offset array is too short for that index.
            int dataOffset = -1;

            if (NodeLookup.IsNodeUnderSameTarget(referenceNode, targetNode))
            {
                // They are in the same target. So just use the original data offset of the data source from Locals / Globals.
                if (!targetNode.GetI32Property(
                        SystemStorageProperties.K_CHAN_DATAOFFSET, out dataOffset))
                {
                    dataOffset = -1;
                }
            }
            else
            {
                // They are in different targets. Now he actual data offset is retreived from the alias channel.
                int targetIndex;
                // Across targets, the source channel's per-target import offset array is indexed
                // by the index of the reference node's owning target. For example, target index 2
                // with the array {40, -1, 88} gives 88.
                BaseNodeType owningTarget = NodeLookup.GetOwningTarget(referenceNode);
                if (owningTarget != null && owningTarget.GetI32Property(SystemStorageProperties.K_TARGET_IDX, out targetIndex))
                {
                    int[] dataOffsetsForTargets;

                    if (targetNode.GetI32ArrayProperty(
                            SystemStorageProperties.K_CHAN_DATAIMPORTOFFSET, out dataOffsetsForTargets) && dataOffsetsForTargets.Length > targetIndex)
                    {
                        dataOffset = dataOffsetsForTargets[targetIndex];
                    }
                }
            }
            return dataOffset;
        }

        /// <summary>
        /// Use this method when a reference handle to the channel is required by 
        /// Legacy LabVIEW Channel APIs - Read/Write Channel, Remote Interface API
        /// </summary>
        /// <param name="channelId">Unsigned 64 bit system definition compiler id of channel (from HtmlInfo file) </param>
        /// <param name="deviceId">Unsigned 64 bit system definition compiler id of device (from HtmlInfo file) </param>
        /// <param name="writeAccess"> Boolean value. True if the reference handle is to be used for a writable channel.
        /// When you set this flag to <see langword="false"/>, 
        /// Read Channel calls on the channel for which you have a handle succeed, but 
        /// Write Channel calls fail.
        /// </param>
        /// <param name="channelDataReference">Data reference to a singular channel of the system definition.</param>
        /// <returns></returns>
        public static Error GetChannelDataReference(ulong channelId, ulong deviceId, bool writeAccess, out int channelDataReference)
        {
            // Lots of bit twiddling and shifts
            channelDataReference = 0;
            // Handle layout built below: bit 31 is set only on the scalable path and bit 30 for
            // write access. Bit 29 is set when the offset or volt index is non-negative. Bits 0-28
            // hold that index times 8. For example, data offset 5 with write access gives
            // 0x40000000 | 0x20000000 | 40 = 0x60000028.
            uint referenceHandle = 0;
            BaseNodeType deviceNode, channelNode;

            // Lets check the execution mode first to fail early if the device is an on target device.
            // This method is not supported for device running on targets.
            if (IDCache.GetNodeFromCache(deviceId, out deviceNode))
            {
                uint executionMode;
                // Only execution modes 1 through 3 are accepted. A missing property is treated the
                // same as an out-of-range mode.
                if (!deviceNode.GetU32Property("Driver VI Exec Mode", out executionMode)
                    || executionMode < 1 || executionMode > 3)
                {
                    return new Error(ErrorCode.DeviceExecutionModeNotSupported, deviceNode.NodePath);
                }
            }
            else
            {
                return new Error(ErrorCode.NodeNotFondInCache);
            }

            if (IDCache.GetNodeFromCache(channelId, out channelNode))
            {
                ChannelType resolvedChannel = NodeLookup.ResolveToAChannel(channelNode);

                // Resolved channel could be null in cases where the alias is invalid.
                if (resolvedChannel != null)
                {
                    bool isNodeRelative = resolvedChannel.IsNodeRelative(deviceNode);

                    if (writeAccess)
                    {
                        // Write access is granted only when the resolved channel is relative to
                        // the device. Otherwise no handle is produced and channelDataReference
                        // stays 0.
                        if (!isNodeRelative)
                            return new Error(ErrorCode.ChannelDataReferenceFailure, channelNode.NodePath);

                        referenceHandle |= 0x40000000u;
                    }

                    // A flag that specifies if its is a scalable channel
                    if (resolvedChannel.IsScalable && isNodeRelative)
                    {
                        int voltIndex;
                        
                        // Get the volt data index for the channel
                        if (!resolvedChannel.GetI32Property(SystemStorageProperties.K_CHAN_VOLTOFFSET, out voltIndex))
                        {
                            return new Error(ErrorCode.InternalError, "Scalable channel found with no volt index. The System Definition might not be compiled correctly.");
                        }

                        if (voltIndex >= 0)
                            referenceHandle |= 0x20000000u;

                        // The index is multiplied by 8 and masked to 29 bits, so indexes from
                        // 0x4000000 upward lose their high bits. int.MinValue contributes bit 31.
                        referenceHandle |= unchecked((uint)(int.MinValue | (voltIndex * 8 & 0x1FFFFFFF)));
                    }
                    else
                    {
                        int channelDataOffset = GetChannelDataOffset(deviceNode, resolvedChannel);

                        if (channelDataOffset >= 0)
                            referenceHandle |= 0x20000000u;

                        // A -1 offset still fills the low bits: -8 & 0x1FFFFFFF is 0x1FFFFFF8, and
                        // only the clear bit 29 marks it as absent.
                        referenceHandle |= unchecked((uint)(channelDataOffset * 8 & 0x1FFFFFFF));
                    }

                    // In the default unchecked context this cast keeps the bit pattern, so a
                    // handle with bit 31 set comes out negative.
                    channelDataReference = (int)referenceHandle;

                    return Error.NoError;
                }
                else
                {
                    return new Error(ErrorCode.BadDataSourceReference, channelNode.NodePath);
                }
            }

            return new Error(ErrorCode.NodeNotFondInCache);
        }

    }
}
