using System.Collections.Generic;
using System.Linq;
using NationalInstruments.VeriStand.SystemStorage;
using NationalInstruments.VeriStand.SystemStorage.Utilities;
using System.Globalization;

namespace NationalInstruments.VeriStand.Compiler
{
    public class CompilerOptions
    {
        /// <summary>
        /// Set to true to not start the model when controller startup is requested.
        /// </summary>
        public bool DoNotStartModels { get; set; }
    }

    /// <summary>
    /// Defines the System Storage compiler.
    /// </summary>
    public class SystemStorageCompiler
    {
        /// <summary>
        /// The list of targets loaded from System Definition file.
        /// </summary>
        private Dictionary<TargetType, TargetCompiledInfo> m_TargetCompiledList;
        /// <summary>
        /// Filled per target name only by CompileStorage; before that, every GetTargetParameterData
        /// lookup fails.
        /// </summary>
        private Dictionary<string, Dictionary<string, ParameterData>> m_TargetParameterData;
        private RootType m_root;

        /// <summary>
        /// Constructor of System Storage Compiler.
        /// </summary>
        /// <param name="root">A pointer to the top root object of loaded System Definition file.</param>
        public SystemStorageCompiler(RootType root)
        {
            m_root = root;
            m_TargetCompiledList = new Dictionary<TargetType, TargetCompiledInfo>();
            m_TargetParameterData = new Dictionary<string, Dictionary<string, ParameterData>>();
            // Models start by default; the options object is passed on to GetInitialDataArrays.
            CompilerOptions = new CompilerOptions { DoNotStartModels = false };
            if (m_root != null)
            {
                // The root must hold a node with this GUID that is a TargetSectionsType; otherwise
                // indexing or the cast result throws.
                BaseNodeType[] targetsNode = (m_root.FindNodeMatchGUID("eb379619-68d7-4d81-be90-c0bc511cdc10", false)[0] as TargetSectionsType)
                    .GetNodeChildren();
                int targetIdx = 0;
                foreach (BaseNodeType targetNode in targetsNode)
                {
                    // Consider the case for disabled target.
                    bool result;
                    // Disabled targets get index -1 and do not advance the counter, so enabled
                    // targets are numbered without gaps: enabled, disabled, enabled gives 0, -1,
                    // 1.
                    if (targetNode.GetBooleanProperty(SystemStorageProperties.K_TARGET_DISABLED, out result) && result)
                    {
                        // mark this target disabled by setting it's index value to -1.
                        targetNode.SetI32Property(SystemStorageProperties.K_TARGET_IDX, -1);
                    }
                    else
                    {
                        // set target index for each target node, this index value is used at run-time to distinguish target
                        // to support Multi-controller.
                        targetNode.SetI32Property(SystemStorageProperties.K_TARGET_IDX, targetIdx);
                        targetIdx++;
                    }

                    // Disabled targets still get a compiled info entry. A child that is not a
                    // TargetType becomes a null key, and Add throws for null or duplicate keys.
                    m_TargetCompiledList.Add(targetNode as TargetType, new TargetCompiledInfo(targetNode as TargetType, this));
                }
            }
        }

        /// <summary>
        /// return the target compiled info container for a target.
        /// </summary>
        /// <param name="target">Input, a target to look up which has a corresponding TargetCompiledInfo</param>
        /// <returns>Found TargetCompiledInfo container or null if root obj is null.</returns>
        internal TargetCompiledInfo GetTargetCompiledInfo(TargetType target)
        {
            if (m_root == null)
                return null;

            // The indexer throws KeyNotFoundException for a target not found at construction; null
            // comes back only when there is no root.
            return m_TargetCompiledList[target];
        }

        /// <summary>
        /// Add channel to export list if it is necessary
        /// </summary>
        public void AddChanToTargetExportListIfNecessary(BaseNodeType ownerNode, BaseNodeType referencedNode)
        {
            // Only channel node event could need to be added into export channel list.
            if (referencedNode.GetNodeType() != NodeType.Channel)
                return;

            // lookup the owner target for both owner node and referenced node.
            BaseNodeType ownerTarget = NodeLookup.GetOwningTarget(ownerNode);
            BaseNodeType referenceTarget = NodeLookup.GetOwningTarget(referencedNode);

            // if their owner targets are not same, the referenced channel need to export to owner target
            if (ownerTarget != referenceTarget && referenceTarget != null)
            {
                TargetCompiledInfo targetCompiledInfo = m_TargetCompiledList[referenceTarget as TargetType];
                if (targetCompiledInfo != null)
                {
                    targetCompiledInfo.m_ChannelNeedToExport.Add(referencedNode as ChannelType);
                }
            }

        }

        /// <summary>
        /// This function performs compilation based on the system storage
        /// into memory maps.  This is memory allocation and assignment of offsets.
        /// </summary>
        /// <param name="systemChannelsCompileOrder">This defines the order or
        /// allocation and mapping of channels in run-time shared memory.</param>
        /// <returns>Storage compile status.</returns>
        public Error CompileStorage(string[] systemChannelsCompileOrder)
        {
            try
            {
                // Aliases are resolved before any offsets are computed, so the later passes see
                // alias data sources already moved onto their channels.
                ApplyAliasMappings(m_root);

                // Process System storage targets compilation.
                // In two parts, first part calculate compile information for target, then make target link by processing channel export properties.
                var enumerator = (m_root.FindNodeMatchGUID("eb379619-68d7-4d81-be90-c0bc511cdc10", false)[0]
                    as TargetSectionsType).ChildOnlyEnumerator;
                // Each step runs as its own loop over all targets, so no target starts exports,
                // imports, alarms or defaults before every target has finished the previous step.
                while (enumerator.MoveNext())
                {
                    TargetCompiledInfo targetCompiledInfo = GetTargetCompiledInfo(enumerator.Current as TargetType);
                    if (targetCompiledInfo == null)
                    {
                        return new Error(ErrorCode.targetCompiledInfoNotFound);
                    }
                    targetCompiledInfo.ComputeOffsetForTarget(systemChannelsCompileOrder);
                    // Target names become keys here, so two targets with the same name, or a
                    // second CompileStorage call on the same instance, throw an ArgumentException
                    // that neither catch handles.
                    m_TargetParameterData.Add(enumerator.Current.Name, targetCompiledInfo.ParameterData);
                }
                enumerator.Reset();

                while (enumerator.MoveNext())
                {
                    TargetCompiledInfo targetCompiledInfo = GetTargetCompiledInfo(enumerator.Current as TargetType);
                    if (targetCompiledInfo == null)
                    {
                        return new Error(ErrorCode.targetCompiledInfoNotFound);
                    }
                    targetCompiledInfo.ProcessChannelToExports();
                }

                enumerator.Reset();
                while (enumerator.MoveNext())
                {
                    TargetCompiledInfo targetCompiledInfo = GetTargetCompiledInfo(enumerator.Current as TargetType);
                    if (targetCompiledInfo == null)
                    {
                        return new Error(ErrorCode.targetCompiledInfoNotFound);
                    }
                    targetCompiledInfo.ProcessChannelsToImport();
                }

                enumerator.Reset();
                while (enumerator.MoveNext())
                {
                    TargetCompiledInfo targetCompiledInfo = GetTargetCompiledInfo(enumerator.Current as TargetType);
                    if (targetCompiledInfo == null)
                    {
                        return new Error(ErrorCode.targetCompiledInfoNotFound);
                    }
                    targetCompiledInfo.ProcessAlarmOffsets();
                }

                // Check to see if the Do not allow unmapped alias property is checked, if so find all unmapped alias's and
                // throw an error
                var aliasDefinitionNode = m_root.FindNodeMatchGUID("e11f4519-09e6-4fb0-99df-2967c4313d67");
                if (aliasDefinitionNode != null)
                {
                    bool doNotAllowUnmappedAliases = false;
                    aliasDefinitionNode.GetBooleanProperty("DoNotAllowUnmappedAliases", out doNotAllowUnmappedAliases);
                    if (doNotAllowUnmappedAliases)
                    {
                        var aliasFilter = new TravNdMatchNodeTypeFilter(NodeType.Alias);
                        using (var traversal = new TraverseNodes(TraversalMode.DepthFirstPreorder, aliasDefinitionNode, aliasFilter))
                        {
                            while (traversal.Next())
                            {
                                AliasType alias = traversal.Current() as AliasType;
                                BaseNodeType referenceNode;
                                alias.GetDependentNodeValue(SystemStorageProperties.K_ALIAS_REFERENCENODE_PROP, out referenceNode);
                                // The first alias without a reference node fails the whole
                                // compile, and system channel defaults are then left unchanged.
                                if (referenceNode == null)
                                {
                                    return new Error(ErrorCode.CompilerUnMappedAlias,
                                        string.Format(CultureInfo.CurrentCulture, Properties.Resources.UnmappedAlias, alias.Name));
                                }
                            }
                        }
                    }
                }

                enumerator.Reset();
                while (enumerator.MoveNext())
                {
                    TargetCompiledInfo targetCompiledInfo = GetTargetCompiledInfo(enumerator.Current as TargetType);
                    if (targetCompiledInfo == null)
                    {
                        return new Error(ErrorCode.targetCompiledInfoNotFound);
                    }
                    // Defaults are updated last, only after every earlier step succeeded for all
                    // targets.
                    targetCompiledInfo.UpdateSystemChannelDefaults();
                }
            }
            catch (VeriStandException ex)
            {
                return new Error(ex);
            }
            catch (ProcessChannelException ex)
            {
                return new Error(ex.ErrCode, ex.Message);
            }


            return Error.NoError;
        }

        public Error GetSystemMappingsForTarget(TargetType target, out int[] MapSources, out int[] MapDestinations)
        {
            // Outputs start as empty arrays, so an early error return hands back empty arrays
            // rather than null.
            MapSources = new int[0];
            MapDestinations = new int[0];
            try
            {
                TargetCompiledInfo targetCompiledInfo = GetTargetCompiledInfo(target);
                if (targetCompiledInfo == null)
                {
                    return new Error(ErrorCode.targetCompiledInfoNotFound);
                }
                targetCompiledInfo.GetSystemMappingsForTarget(out MapSources, out MapDestinations);
            }
            catch (ProcessChannelException ex)
            {
                return new Error(ex.ErrCode, ex.Message);
            }

            return Error.NoError;
        }

        public Error GetTargetInitialDataArrays(TargetType target, int dynamicDataSize, out double[] euArray, out double[] voltArray, out double[] faultArray)
        {
            euArray = new double[0];
            voltArray = new double[0];
            faultArray = new double[0];
            try
            {
                TargetCompiledInfo targetCompiledInfo = GetTargetCompiledInfo(target);
                if (targetCompiledInfo == null)
                {
                    return new Error(ErrorCode.targetCompiledInfoNotFound);
                }
                targetCompiledInfo.GetInitialDataArrays(dynamicDataSize, this.CompilerOptions, out euArray, out voltArray, out faultArray);
            }
            catch (ProcessChannelException ex)
            {
                return new Error(ex.ErrCode, ex.Message);
            }

            return Error.NoError;
        }

        /// <summary>
        /// Unlike the other getters, no ProcessChannelException is caught here; it reaches the
        /// caller.
        /// </summary>
        public Error GetTargetDataSharingChannels(TargetType target, out ChannelType[] exportChannels, out TargetChannelsCollection[] importChannels)
        {
            exportChannels = new ChannelType[0];
            importChannels = new TargetChannelsCollection[0];

            TargetCompiledInfo targetCompiledInfo = GetTargetCompiledInfo(target);
            if (targetCompiledInfo == null)
            {
                return new Error(ErrorCode.targetCompiledInfoNotFound);
            }
            targetCompiledInfo.GetTargetExportImportChannelList(out exportChannels, out importChannels);

            return Error.NoError;
        }

        public Error GetTargetParameterData(string target, out Dictionary<string, ParameterData> paramData)
        {
            paramData = null;
            // The key must be the target's Name exactly as used during CompileStorage; on failure
            // paramData is null.
            if (!m_TargetParameterData.TryGetValue(target, out paramData))
            {
                return new Error(ErrorCode.wirebufIndexInvalid, string.Format(CultureInfo.CurrentCulture, "Could not find {0} '{1}'", "target", target));
            }
            
            return Error.NoError;
        }

        /// <summary>
        /// Moves each alias's data source onto the channel the alias resolves to, and removes it
        /// from the alias. Any rule broken below throws VeriStandException, which CompileStorage
        /// converts into an Error.
        /// </summary>
        internal static void ApplyAliasMappings(RootType root)
        {
            // A node with this GUID that is not a SectionType counts as no alias definition, and
            // no mapping is applied.
            SectionType aliasDefinitionNode = root.FindNodeMatchGUID("e11f4519-09e6-4fb0-99df-2967c4313d67") as SectionType;

            if (aliasDefinitionNode != null)
            {
                TravNdMatchPropertyType aliasPropFilter = new TravNdMatchPropertyType(PropertyContent.DataSource);
                TravNdMatchNodeTypeFilter aliasNodeFilter = new TravNdMatchNodeTypeFilter(NodeType.Alias);
                TravNdCompoundFilter aliasFilter = new TravNdCompoundFilter(new ITraverseNodeFilter[2] { aliasPropFilter, aliasNodeFilter }, TravNdCompoundFilter.CompoundEvaluation.AndEvaluation);
                BaseNodeType dataSourceNode;
                
                using (TraverseNodes aliasTraversal = new TraverseNodes(TraversalMode.DepthFirstPreorder, aliasDefinitionNode, aliasFilter))
                {
                    while (aliasTraversal.Next())
                    {
                        AliasType aliasNode = aliasTraversal.Current() as AliasType;
                        if (aliasTraversal.Current().GetDataSourceNodeValue(SystemStorageProperties.K_CHAN_DATASOURCE_PROP, out dataSourceNode) && dataSourceNode != null)
                        {
                            ChannelType aliasChannel = NodeLookup.ResolveToAChannel(aliasNode);
                            if (aliasChannel == null)
                            {
                                throw new VeriStandException(ErrorCode.SentinelError, aliasNode.NodePath);
                            }

                            ChannelType referencedNodeDataSource = NodeLookup.ResolveToAChannel(dataSourceNode);
                            if (referencedNodeDataSource == null)
                            {
                                throw new VeriStandException(ErrorCode.SentinelError, dataSourceNode.NodePath);
                            }
                            // Verify alias and referenced node sizes
                            if (aliasChannel.RowDim != referencedNodeDataSource.RowDim || aliasChannel.ColDim != referencedNodeDataSource.ColDim)
                            {
                                throw new VeriStandException(ErrorCode.AliasAndChannelSizeMismatch, aliasNode.NodePath + " -> " + dataSourceNode.NodePath);
                            }
                            else if(!aliasChannel.IsWritable)
                            {
                                throw new VeriStandException(ErrorCode.CompilerAliasNodeMustBeWritable, aliasNode.NodePath);
                            }

                            BaseNodeType currentChanDataSource;
                            // A channel that already has a data source cannot take another, so two
                            // aliases resolving to the same channel fail on the second one.
                            if (aliasChannel.GetDataSourceNodeValue(SystemStorageProperties.K_CHAN_DATASOURCE_PROP, out currentChanDataSource)
                                && currentChanDataSource != null)
                            {
                                throw new VeriStandException(ErrorCode.ChannelAlreadyAliasedError, aliasNode.NodePath);
                            }

                            // Move alias cluster to data source as aliased nodes.
                            aliasChannel.SetDataSourceValue(SystemStorageProperties.K_CHAN_DATASOURCE_PROP, dataSourceNode);
                          
                            // Remove alias cluster property 
                            aliasNode.RemoveProperty(SystemStorageProperties.K_CHAN_DATASOURCE_PROP);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Computes the number of targets compiled. This count does not include
        /// disabled targets.
        /// </summary>
        /// <returns>Total number of targets presently configured.</returns>
        public int numOfTargets
        {
            get { return m_TargetCompiledList.Count; }
        }

        /// <summary>
        /// Compilation options
        /// </summary>
        public CompilerOptions CompilerOptions { get; set; }
    }

}
