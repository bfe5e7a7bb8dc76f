/*
 * Lays out one target's memory during system compilation: the engineering-unit data array, the
 * fault and voltage arrays, scale-coefficient slots, waveform slots and an import region for
 * channels read from other targets. ComputeOffsetForTarget resets running offset counters and
 * hands this object to a traversal, while ProcessChannel gives each channel its offsets and
 * records data-source links and cross-target imports and exports. Links to another target also
 * register the source channel in that target's export set through the shared
 * SystemStorageCompiler, so export and import processing belongs after every target's offset pass.
 * The results are written back as node properties, and the later steps read those properties:
 * import offsets, initial value arrays, system mappings and system channel defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.VeriStand.SystemStorage;
using NationalInstruments.VeriStand.SystemStorage.Utilities;
using NationalInstruments.VeriStand.Compiler.Properties;

namespace NationalInstruments.VeriStand.Compiler
{
    /// <summary>
    /// Per-target compile state, looked up for other targets through
    /// m_StorageCompiler.GetTargetCompiledInfo so that one target can add to another's export set.
    /// </summary>
    class TargetCompiledInfo
    {
        /// <summary>
        /// Shared compiler, used for the target count and to reach the compiled info of other
        /// targets.
        /// </summary>
        SystemStorageCompiler   m_StorageCompiler;
        TargetType              m_Target;
        /// <summary>
        /// The target's index. It selects this target's slot in every channel's per-target import
        /// offset array.
        /// </summary>
        int                     m_TargetIndex;
        /// <summary>
        /// Names of the children of the system section, in enumeration order; a model's index is
        /// its name's position in this list.
        /// </summary>
        List<string>            m_modelData;
        
        /// <summary>
        /// Parameter entries keyed by the parameter's node path string after its first segment is
        /// set to the owning model's name.
        /// </summary>
        readonly Dictionary<string, ParameterData> m_paramData = new Dictionary<string, ParameterData>();

        ////////////////////////////////////////////////////////////////
        //*** Nodes compiled information (to this target) ***//

        //Channel which have external data source
        internal Dictionary<ChannelType, ChannelType> m_ChannelWithExternalDataSource = new Dictionary<ChannelType, ChannelType>();
        //Channel which use other channel in this target values, CR, CDR keys belong to different targets if user map node another target
        internal Dictionary<ChannelType, ChannelType> m_ChannelWithInternalDataSource = new Dictionary<ChannelType, ChannelType>();
        //Set of channel need to import to this target
        internal Dictionary<TargetType, HashSet<ChannelType>> m_ChannelToImport = new Dictionary<TargetType, HashSet<ChannelType>>();
        //Set of channel need to export (but import as well)
        internal HashSet<ChannelType> m_ChannelNeedToExport = new HashSet<ChannelType>();

        /// <summary>
        /// Running counters for the offset pass, all reset to zero by ComputeOffsetForTarget; when
        /// the pass ends each holds the total size or count for its area.
        /// </summary>
        int m_dataOffsetState;
        int m_waveformDBLOffsetState;
        int m_waveformCDBOffsetState;
        int m_faultOffsetState;
        int m_voltOffsetState;
        int m_readChannelVoltScaleOffsetState;
        int m_writeChannelVoltScaleOffsetState;

        /// <summary>
        /// The collections are created again here, so each instance starts with empty maps and
        /// sets.
        /// </summary>
        internal TargetCompiledInfo(TargetType target, SystemStorageCompiler storageCompiler)
        {
            m_Target = target;
            m_StorageCompiler = storageCompiler;
            m_Target.GetI32Property(SystemStorageProperties.K_TARGET_IDX, out m_TargetIndex);
            m_ChannelWithExternalDataSource = new Dictionary<ChannelType, ChannelType>();
            m_ChannelToImport = new Dictionary<TargetType, HashSet<ChannelType>>();
            m_ChannelWithInternalDataSource = new Dictionary<ChannelType, ChannelType>();
            m_ChannelNeedToExport = new HashSet<ChannelType>(); 
            m_paramData = new Dictionary<string, ParameterData>();
            m_modelData = new List<string>();
        }
        /// <summary> Dictionary detailing, for each parameter, all of it's corresponding channels and info on mapping source to destination  </summary>
        public virtual Dictionary<string, ParameterData> ParameterData
        {
            get
            {
                return m_paramData;
            }
        }
        #region compute arrary mapping
        /// <summary>
        /// Get all system mappings happen on this target, source and destination is the offset in euArray
        /// </summary>
        /// <param name="sources">read mapping from this offset</param>
        /// <param name="destinations">write mapping to this offset</param>
        internal void GetSystemMappingsForTarget(out int[] sources, out int[] destinations)
        {
            sources = new int[0];
            destinations = new int[0];
            //internal (eg between two channels in one target)
            List<int> sourcesList = new List<int>();
            List<int> destList = new List<int>();

            // Each element gets one source/destination pair. For example, a source at offset 10
            // mapped to a destination at offset 20 with length 3 gives sources 10,11,12 and
            // destinations 20,21,22.
            foreach (KeyValuePair<ChannelType, ChannelType> channelPair in m_ChannelWithInternalDataSource)
            {
                ChannelType target_channel = channelPair.Key;//the destination this target channel
                ChannelType source_channel = channelPair.Value;//the source in this target
                // Lengths are checked again here, so a channel length changed after ProcessChannel
                // still fails before any pairs are produced.
                if (source_channel.DataLength != target_channel.DataLength)
                {
                    throw new ProcessChannelException(ErrorCode.ChannelsDoNotHaveSameLength, source_channel.NodePath + "(" + source_channel.RowDim + "x" + source_channel.ColDim + ")" + " ---> " + target_channel.NodePath + "(" + target_channel.RowDim + "x" + target_channel.ColDim + ")");
                }
                int target_offset;
                target_channel.GetI32Property(SystemStorageProperties.K_CHAN_DATAOFFSET, out target_offset);
                int entry = target_channel.DataLength;
                int source_offset;
                source_channel.GetI32Property(SystemStorageProperties.K_CHAN_DATAOFFSET, out source_offset);
                for (int i = 0; i < entry; i++)
                {
                    sourcesList.Add(source_offset + i);
                    destList.Add(target_offset + i);
                }
            }
            //external
            foreach (KeyValuePair<ChannelType, ChannelType> channelPair in m_ChannelWithExternalDataSource)
            {
                ChannelType targetChannel = channelPair.Key;
                ChannelType sourceChannel = channelPair.Value;
                if (sourceChannel.DataLength != targetChannel.DataLength)
                {
                    throw new ProcessChannelException(ErrorCode.ChannelsDoNotHaveSameLength, sourceChannel.NodePath + "(" + sourceChannel.RowDim + "x" + sourceChannel.ColDim + ")" + " ---> " + targetChannel.NodePath + "(" + targetChannel.RowDim + "x" + targetChannel.ColDim + ")");
                }
                int targetOffset;
                targetChannel.GetI32Property(SystemStorageProperties.K_CHAN_DATAOFFSET, out targetOffset);
                int entry = targetChannel.DataLength;
                // The source offset comes from the lookup helper given both channels, not from the
                // source's own data offset, because this target reads the value from its import
                // region.
                int sourceOffset = ChannelLookupUtils.GetChannelDataOffset(targetChannel, sourceChannel);
                for (int i = 0; i < entry; i++)
                {
                    sourcesList.Add(sourceOffset + i);
                    destList.Add(targetOffset + i);
                }
            }
            // With no mapped channels both arrays are empty rather than null.
            sources = sourcesList.ToArray();
            destinations = destList.ToArray();
        }
        /// <summary>
        /// Get Initial Value Array (Default Value) for this target
        /// </summary>
        /// <param name="euArray">Physical Array</param>
        /// <param name="voltArray">Voltage Array</param>
        /// <param name="faultArray">Fault Array</param>
        internal void GetInitialDataArrays(int dynamicDataSize, CompilerOptions compilerOptions, out double[] euArray, out double[] voltArray, out double[] faultArray)
        {
            int index;
            int nTgtMem;
            int nDataImportSize;
            int nVoltMem;
            int nFaultMem;

            // These sizes come from ComputeOffsetForTarget and ProcessChannelsToImport, so both
            // must have run first.
            m_Target.GetI32Property(SystemStorageProperties.K_TARGET_IDX, out index);
            m_Target.GetI32Property(SystemStorageProperties.K_TARGET_DATASIZE, out nTgtMem);
            m_Target.GetI32Property(SystemStorageProperties.K_TARGET_DATAIMPORTSIZE, out nDataImportSize);
            m_Target.GetI32Property(SystemStorageProperties.K_TARGET_VOLTSIZE, out nVoltMem);
            m_Target.GetI32Property(SystemStorageProperties.K_TARGET_FAULTSIZE, out nFaultMem);

            // The EU array holds this target's own channels, then the import region, then
            // dynamicDataSize extra elements. For example, sizes 100, 6 and 10 give 116 elements.
            euArray = new double[nTgtMem + nDataImportSize + dynamicDataSize];
            voltArray = new double[nVoltMem];
            faultArray = new double[nFaultMem];

            TravNdMatchNodeTypeFilter travNdMatchNodeTypeFilter = new TravNdMatchNodeTypeFilter(NodeType.Channel);

            using (var nodeTraversal = new TraverseNodes(TraversalMode.LEAF_ONLY, m_Target, travNdMatchNodeTypeFilter))
            {
                while (nodeTraversal.Next())
                {
                    ChannelType channel = nodeTraversal.Current() as ChannelType;
                    int offsetVal;
                    int tmpFaultOffset = 0;
                    int tmpVoltOffset = 0;

                    double[] defaultValue;

                     // if do not start model option is on,the status channel "task state" in model 's default value 
                    //  should be setted to a vaule which makes the model stopped
                    if (channel.TypeGUID == "03D3BABE-1485-13A6-56C34B877844B2C1"
                        && compilerOptions.DoNotStartModels )
                    {
                        defaultValue = new double[]{1d};
                    }
                    else
                    {
                       defaultValue = channel.DefaultValue;
                    }
                    int channelLength = channel.DataLength;
                    if (defaultValue.Length != channelLength)
                    {
                        throw new ProcessChannelException(ErrorCode.ArrayLengthDoNotMatch, channel.NodePath + " have data length : " + channelLength + " but default value have length " + defaultValue.Length);
                    }
                    channel.GetI32Property(SystemStorageProperties.K_CHAN_DATAOFFSET, out offsetVal);
                    // The same default values also seed the fault array and the voltage array at
                    // the channel's fault and voltage offsets.
                    Array.Copy(defaultValue, 0, euArray, offsetVal, channelLength);
                    if (channel.IsFaultable)
                    {
                        channel.GetI32Property(SystemStorageProperties.K_CHAN_FAULTOFFSET, out tmpFaultOffset);
                        Array.Copy(defaultValue, 0, faultArray, tmpFaultOffset, channelLength);
                    }
                    if (channel.IsScalable)
                    {
                        channel.GetI32Property(SystemStorageProperties.K_CHAN_VOLTOFFSET, out tmpVoltOffset);
                        Array.Copy(defaultValue, 0, voltArray, tmpVoltOffset, channelLength);
                    }
                }
            }
            // Imported channels belong to other targets, so the traversal above does not visit
            // them. Their defaults go to this target's slot of the import offset array, and a
            // channel without that property is skipped.
            foreach (KeyValuePair<TargetType, HashSet<ChannelType>> pair in m_ChannelToImport)
            {
                foreach (ChannelType channel in pair.Value)
                {
                    int[] importOffsets = new int[m_StorageCompiler.numOfTargets];
                    PropertyContent property;
                    if (channel.HasNodeProperty(SystemStorageProperties.K_CHAN_DATAIMPORTOFFSET, out property))
                    {
                        channel.GetI32ArrayProperty(SystemStorageProperties.K_CHAN_DATAIMPORTOFFSET, out importOffsets);
                        double[] defaultValue = channel.DefaultValue;
                        int dataLength = channel.DataLength;
                        if (defaultValue.Length != dataLength)
                        {
                            throw new ProcessChannelException(ErrorCode.ArrayLengthDoNotMatch, channel.NodePath + " have data length : " + dataLength + " but default value have length" + defaultValue.Length);
                        }
                        int offset = importOffsets[index];
                        Array.Copy(defaultValue, 0, euArray, offset, dataLength);
                    }
                }
            }

        }

        internal void GetTargetExportImportChannelList(out ChannelType[] exportChannels, out TargetChannelsCollection[] importChannels)
        {
            // Add Channels to be exported by this Target
            exportChannels = m_ChannelNeedToExport.ToArray();

            // Add Channels to be imported by this Target
            List<TargetChannelsCollection> temp = new List<TargetChannelsCollection>();
            // One collection is built for each source target, holding the channels this target
            // imports from it.
            foreach (KeyValuePair<TargetType, HashSet<ChannelType>> pair in m_ChannelToImport)
            {
                TargetChannelsCollection coll = new TargetChannelsCollection();
                coll.Target = pair.Key;
                coll.Channels = pair.Value.ToArray();
                temp.Add(coll);
            }

            importChannels = temp.ToArray();
        }
        #endregion
        #region process System Defined Channels

        /// <summary>
        /// Handle AllocatedMemoryOffsets for eacch target
        /// </summary>
        internal void ComputeOffsetForTarget(string[] systemChannelsCompileOrder)
        {
            // Model names must be loaded before the traversal, because ProcessChannel looks up
            // model indices in them.
            ComputeModelIds();
            m_dataOffsetState = 0;
            m_faultOffsetState = 0;
            m_voltOffsetState = 0;
            m_readChannelVoltScaleOffsetState = 0;
            m_writeChannelVoltScaleOffsetState = 0;
            m_waveformCDBOffsetState = 0;
            m_waveformDBLOffsetState = 0;
            //handle Offset for all channels
            TargetChannelOffsetTraversal channelWithNodeDependentPropertyOffsetTraversal = new TargetChannelOffsetTraversal(this, systemChannelsCompileOrder);
            // The traversal is given this object and the compile order, and ProcessChannel
            // advances the counters, so the sizes stored next are totals for the whole target.
            m_Target.Accept(channelWithNodeDependentPropertyOffsetTraversal);
            m_Target.SetI32Property(SystemStorageProperties.K_TARGET_DATASIZE, m_dataOffsetState);
            m_Target.SetI32Property(SystemStorageProperties.K_TARGET_FAULTSIZE, m_faultOffsetState);
            m_Target.SetI32Property(SystemStorageProperties.K_TARGET_VOLTSIZE, m_voltOffsetState);

            TravNdMatchNodeTypeFilter travNdMatchNodeTypeFilter = new TravNdMatchNodeTypeFilter(NodeType.WAVEFORM);

            // Each waveform takes one slot in the counter for its data type. Voltage and double
            // waveforms are numbered from zero separately, and any other data type throws.
            using (var nodeTraversal = new TraverseNodes(TraversalMode.DepthFirstPreorder, m_Target, travNdMatchNodeTypeFilter))
            {
                while (nodeTraversal.Next())
                {
                    WaveformType waveformType = (WaveformType)nodeTraversal.Current();
                    waveformType.SetI32Property(SystemStorageProperties.K_TARGET_IDX, m_TargetIndex);
                    if (waveformType.DataType == WaveformTypeDataType.Voltage)
                    {
                        waveformType.SetI32Property(SystemStorageProperties.K_WAVE_OFFSET, m_waveformCDBOffsetState);
                        m_waveformCDBOffsetState++;
                    }
                    else if (waveformType.DataType == WaveformTypeDataType.Double)
                    {
                        waveformType.SetI32Property(SystemStorageProperties.K_WAVE_OFFSET, m_waveformDBLOffsetState);
                        m_waveformDBLOffsetState++;
                    }
                    else
                    {
                        throw new Exception(Resources.Internal_UnexpectedWFMDataType);
                    }
                }
            }
            // The final counter values are the number of voltage and double waveform slots.
            m_Target.SetI32Property(SystemStorageProperties.K_TARGET_WFM_CDB_SIZE, m_waveformCDBOffsetState);
            m_Target.SetI32Property(SystemStorageProperties.K_TARGET_WFM_DBL_SIZE, m_waveformDBLOffsetState);
        }

        /// <summary>
        /// Only the first node matching the GUID is used, and each direct child's name is appended
        /// in enumeration order.
        /// </summary>
        private void ComputeModelIds()
        {
            // Get model name to build a mapping between manually named parameters in pcexpr.txt
            // to model index and step name
            SectionType SECT_SYSTEM = m_Target.FindNodeMatchGUID("03D3B976-1485-13A6-5604255F981010CE", false)[0] as SectionType;
            var enumerator = SECT_SYSTEM.ChildOnlyEnumerator;
            while (enumerator.MoveNext())
            {
                m_modelData.Add(enumerator.Current.Name);
            }
        }

        internal void ProcessChannel(ChannelType channel)
        {
            //remove all dynamic properties
            channel.RemoveProperty(SystemStorageProperties.K_CHAN_DATAIMPORTOFFSET);
            channel.RemoveProperty(SystemStorageProperties.K_CHAN_IS_EXPORTED);
            channel.RemoveProperty(SystemStorageProperties.K_CHAN_FAULTOFFSET);
            channel.RemoveProperty(SystemStorageProperties.K_CHAN_VOLTOFFSET);
            channel.RemoveProperty(SystemStorageProperties.K_CHAN_VOLTSCALEOFFSET);
            
            channel.SetI32Property(SystemStorageProperties.K_TARGET_IDX, m_TargetIndex);
            PropertyContent content;
            // Data, fault and voltage offsets grow by the channel's full data length, so a 2x3
            // channel takes 6 elements in each array it uses.
            int length = channel.DataLength;
            // EU array offset
            channel.SetI32Property(SystemStorageProperties.K_CHAN_DATAOFFSET, m_dataOffsetState);
            if (channel.IsFaultable)
            {
                channel.SetI32Property(SystemStorageProperties.K_CHAN_FAULTOFFSET, m_faultOffsetState);
                m_faultOffsetState += length;
            }
            // Volt array offset
            if (channel.IsScalable)
            {
                // The scale coefficient offset takes one slot per channel, whatever its length,
                // from separate counters for writable and read-only channels.
                channel.SetI32Property(SystemStorageProperties.K_CHAN_VOLTOFFSET, m_voltOffsetState);
                m_voltOffsetState += length;
                // Scaling coefficient offset. Scaling coefficient must be accessible for both read, 
                // LabVIEW to write to ChannelVoltScale while model reads from it
                if (channel.IsWritable)
                {
                    channel.SetI32Property(SystemStorageProperties.K_CHAN_VOLTSCALEOFFSET, m_writeChannelVoltScaleOffsetState);
                    m_writeChannelVoltScaleOffsetState++;
                }
                else
                {
                    channel.SetI32Property(SystemStorageProperties.K_CHAN_VOLTSCALEOFFSET, m_readChannelVoltScaleOffsetState);
                    m_readChannelVoltScaleOffsetState++;
                }
            }

            // For channels of this type, parameter data is recorded using the channel's data
            // offset before the counter advances.
            if (channel.TypeGUID == "03D3B9A5-1485-13A6-56C6D6209A7E7998")
            {
                BaseNodeType modelSysSection;
                channel.FindGUIDUp("03D3B9C4-1485-13A6-561FC9BB21813875", out modelSysSection);
                // The model index is the position of the enclosing section's name in m_modelData.
                int modelIndex = m_modelData.IndexOf(modelSysSection.Name);

                int parameterIndex;
                channel.GetI32Property("Parameter Index", out parameterIndex);
                string paramName;
                channel.GetStringProperty("Expression", out paramName);
                var nameArray = StringArrayToNodePathUtils.NodePathToStringArray(paramName);
                // A multi-segment path whose first segment is not the model section's name has
                // that segment replaced, so entries from the same model share one key.
                if (nameArray.Length > 1 && nameArray[0] != modelSysSection.Name )
                {
                    nameArray[0] = modelSysSection.Name;
                    paramName = StringArrayToNodePathUtils.PathArrayToString(nameArray);
                }

                // Several channels for one parameter name are collected in a single ParameterData
                // entry.
                if (m_paramData.ContainsKey(paramName))
                {
                    m_paramData[paramName].AddParamData(paramName, channel.RowDim, channel.ColDim, parameterIndex, m_dataOffsetState, modelIndex);
                }
                else
                {
                    ParameterData data = new ParameterData(paramName, channel.RowDim, channel.ColDim, parameterIndex, m_dataOffsetState, modelIndex);
                    m_paramData.Add(paramName, data);
                }
            }
            // The data offset counter advances only after the parameter entry has recorded this
            // channel's offset.
            m_dataOffsetState += length;
            if (channel.HasNodeProperty(SystemStorageProperties.K_CHAN_DATASOURCE_PROP, out content))
            {
                BaseNodeType operatedNode = null;
                channel.GetDataSourceNodeValue(SystemStorageProperties.K_CHAN_DATASOURCE_PROP, out operatedNode); //property type is explicitly set
                operatedNode = NodeLookup.ResolveToAChannel(operatedNode);
                if (operatedNode == null)
                {
                    throw new ProcessChannelException(ErrorCode.InvalidDataSourceNodeValue, channel.NodePath + " mapped source node invalid");
                }
                else if (operatedNode.GetNodeType() != NodeType.Channel)
                {
                    throw new ProcessChannelException(ErrorCode.DataSourceValueNotLinkedToAChannel, channel.NodePath + " mapped source node " + operatedNode.NodePath + " is not a Channel");
                }
                ChannelType sourceChannel = operatedNode as ChannelType;
                if (sourceChannel.DataLength != channel.DataLength)
                {
                    throw new ProcessChannelException(ErrorCode.ChannelsDoNotHaveSameLength, channel.NodePath + "(" + channel.RowDim + "x" + channel.ColDim + ")" + " ---> " + operatedNode.NodePath + "(" + sourceChannel.RowDim + "x" + sourceChannel.ColDim + ")");
                }
                // Dictionary.Add throws if the same destination channel is added twice in one
                // pass.
                if (sourceChannel.IsUnderTarget(m_Target))
                {
                    //if it is use another channel in this target
                    m_ChannelWithInternalDataSource.Add(channel, sourceChannel);
                }
                else
                {
                    //use the data from other target
                    m_ChannelWithExternalDataSource.Add(channel, sourceChannel);
                    // The source is added to its owner's export set and to this target's import
                    // set for that owner. The HashSet keeps one entry for a source used by several
                    // channels.
                    TargetType owningTargetType = NodeLookup.GetOwningTarget(sourceChannel) as TargetType;
                    m_StorageCompiler.GetTargetCompiledInfo(owningTargetType).m_ChannelNeedToExport.Add(sourceChannel);

                    HashSet<ChannelType> channelsToImport = null;
                    if (!m_ChannelToImport.TryGetValue(owningTargetType, out channelsToImport))
                    {
                        channelsToImport = new HashSet<ChannelType>();
                        m_ChannelToImport.Add(owningTargetType, channelsToImport);
                    }
                    channelsToImport.Add(sourceChannel);
                }
            }

            // Check for connected nodes
            ProcessNodeProperties(channel);
        }

        /// <summary>
        /// Connected-node properties create import and export entries only for channels on other
        /// targets. They add no entry to the data-source maps, so no system mapping is produced for
        /// them.
        /// </summary>
        internal void ProcessNodeProperties(BaseNodeType node)
        {
            // Check node for connected nodes
            IEnumerable<string> props = node.GetAllPropertiesWithType(PropertyContent.CONNECTED);

            foreach (string prop in props)
            {
                BaseNodeType operatedNode;
                node.GetDependentNodeValue(prop, out operatedNode);
                operatedNode = NodeLookup.ResolveToAChannel(operatedNode);
                
                // A null result is skipped, and channels under this target need no import.
                if (operatedNode != null && !((ChannelType)operatedNode).IsUnderTarget(m_Target))
                {
                    TargetType owningTargetType = NodeLookup.GetOwningTarget(operatedNode) as TargetType;
                    m_StorageCompiler.GetTargetCompiledInfo(owningTargetType).m_ChannelNeedToExport.Add(operatedNode as ChannelType);
                    HashSet<ChannelType> channelsToImport = null;
                    if (!m_ChannelToImport.TryGetValue(owningTargetType, out channelsToImport))
                    {
                        channelsToImport = new HashSet<ChannelType>();
                        m_ChannelToImport.Add(owningTargetType, channelsToImport);
                    }
                    channelsToImport.Add(operatedNode as ChannelType);
                }
            }
        }
        /// <summary>
        /// The export set is filled by other targets' ProcessChannel and ProcessNodeProperties
        /// calls, so this count is complete only after all of them have run.
        /// </summary>
        internal void ProcessChannelToExports()
        {
            int DataExportSize = 0;
            foreach (ChannelType channel in m_ChannelNeedToExport)
            {
                channel.SetBooleanProperty(SystemStorageProperties.K_CHAN_IS_EXPORTED, true);
                // The export size is the sum of the exported channels' data lengths.
                DataExportSize += channel.DataLength;
            }
            m_Target.SetI32Property(SystemStorageProperties.K_TARGET_DATAEXPORTSIZE, DataExportSize);
        }

        internal void ProcessChannelsToImport()
        {
            //sorted by numOfOffset 0....numOfTargets
            int systemDataSize;
            int DataImportSizeCounter = 0;
            // The import region starts right after this target's own data. For example, with data
            // size 100 and imported channels of lengths 4 and 2, the offsets are 100 and 104, and
            // the import size is 6.
            m_Target.GetI32Property(SystemStorageProperties.K_TARGET_DATASIZE, out systemDataSize);
            DataImportSizeCounter = systemDataSize;
            int index = -1;
            m_Target.GetI32Property(SystemStorageProperties.K_TARGET_IDX, out index);
            foreach (KeyValuePair<TargetType, HashSet<ChannelType>> pair in m_ChannelToImport)
            {
                foreach (ChannelType channel in pair.Value)
                {
                    int[] importOffsets = new int[0];
                    PropertyContent property;
                    // The array keeps one slot per target. An existing array is reused, so slots
                    // that other targets have set are kept.
                    if (channel.HasNodeProperty(SystemStorageProperties.K_CHAN_DATAIMPORTOFFSET, out property))
                    {
                        channel.GetI32ArrayProperty(SystemStorageProperties.K_CHAN_DATAIMPORTOFFSET, out importOffsets);
                    }
                    else
                    {
                        importOffsets = new int[m_StorageCompiler.numOfTargets];
                        for (int i = 0; i < importOffsets.Length; i++)
                        {
                            // Targets that have not imported this channel keep -1 in their slot.
                            importOffsets[i] = -1;
                        }
                    }
                    int channelLength = channel.DataLength;
                    importOffsets[index] = DataImportSizeCounter;
                    DataImportSizeCounter += channelLength;
                    channel.SetI32ArrayProperty(SystemStorageProperties.K_CHAN_DATAIMPORTOFFSET, importOffsets);

                }
            }
            // Only the length of the import region is stored, without the target's own data size.
            m_Target.SetI32Property(SystemStorageProperties.K_TARGET_DATAIMPORTSIZE, DataImportSizeCounter - systemDataSize);
        }

        internal void ProcessAlarmOffsets()
        {
            // The alarms are the nodes matching the second GUID, searched under the first node
            // that matches the first GUID.
            var indAlarms = m_Target.FindNodeMatchGUID("03D3B782-1485-13A6-56F58B35B6CBA484", false)[0].FindNodeMatchGUID("03D3B791-1485-13A6-56D2B019287A4256", true);
            uint group;
            // get distinct group #'s and order from min to max
            List<uint> groupList = new List<uint>(3);
            foreach (var node in indAlarms)
            {
                node.GetU32Property("Group Number", out group);
                if (!groupList.Contains(group))
                {
                    groupList.Add(group);
                }
            }
            // The distinct group numbers are sorted, so each group index follows numeric order.
            groupList.Sort();
            // offset based on group #
            List<uint> groupCount = new List<uint>(groupList.Count);
            // Capacity equals the number of distinct groups here, so one zero counter is added per
            // group.
            for(int i=0; i<groupCount.Capacity;i++)
                groupCount.Add(0); // init to 0

            foreach(var node in indAlarms)
            {
                node.GetU32Property("Group Number", out group);
                // set group index
                group = (uint)groupList.BinarySearch(group);
                // get current group count & set it
                node.SetU32Property("_AlarmIdx", groupCount[(int)group]);
                node.SetU32Property("_GroupIdx", group);
                // increment group count
                groupCount[(int)group]++;
            }              

        }

        internal void UpdateSystemChannelDefaults()
        {
            int maxStreamChannels;
            m_Target.GetI32Property("Streamed Channels", out maxStreamChannels);
            int actualDataSize;
            // These sizes are set by ComputeOffsetForTarget and ProcessChannelsToImport, so this
            // method must run after them.
            m_Target.GetI32Property(SystemStorageProperties.K_TARGET_DATASIZE, out actualDataSize);
            int actualDataImportSize;
            m_Target.GetI32Property(SystemStorageProperties.K_TARGET_DATAIMPORTSIZE, out actualDataImportSize);
            int streamRate;
            m_Target.GetI32Property("Stream Rate", out streamRate);
            double engRate;
            m_Target.GetDoubleProperty("Engine Rate", out engRate);

            BaseNodeType communicationSection = m_Target.FindNodeMatchGUID("03D3B753-1485-13A6-56B10ED0820CF410");
            BaseNodeType tempNode;
            // get Max Streamed Channel node, set value to min(maxStreamChannels, actualDataSize + actualDataImportSize)
            string[] channelNames = new string[] { "Max Streamed Channels" };
            // For example, a limit of 500 with data size 300 and import size 50 gives 350.
            communicationSection.FindNode(channelNames, out tempNode);
            ((ChannelType)tempNode).DefaultValue = new double[] { Math.Min(maxStreamChannels, actualDataSize + actualDataImportSize) };
            // get Command Rate node, set value to Stream Rate
            channelNames = new string[] { "Command Rate" };
            communicationSection.FindNode(channelNames, out tempNode);
            ((ChannelType)tempNode).DefaultValue = new double[] { streamRate };
            // get Delta T node, set value to engineRate
            channelNames = new string[] { "Delta T" };
            // Delta T is the period of the engine rate, so a rate of 1000 gives 0.001. A rate of
            // zero gives 0 and avoids dividing by zero.
            communicationSection.FindNode(channelNames, out tempNode);
            ((ChannelType)tempNode).DefaultValue = new double[] { engRate == 0 ? 0 : 1 / engRate };
        }
        #endregion
    }
}
