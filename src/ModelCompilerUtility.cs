using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.VeriStand.SystemStorage;
using NationalInstruments.VeriStand.SystemStorage.Utilities;

namespace NationalInstruments.VeriStand.Compiler
{
    /// <summary>
    /// Responsible for computing information used to generation  Enginebuilder library:
    /// VeriStand.SDCompiledAnalysis.c
    /// VeriStand.SDCompiledExecution.c
    /// and associated implementation/prototypes defined in:
    /// VeriStand.SDCompiledAnalysis.h
    /// VeriStand.SDCompiledExecution.h
    /// respectively
    /// </summary>
    public static class ModelCompilerUtility
    {
        private static readonly string DataIndexPropertyName = "_rt.Data.Offset";
        private static readonly string FaultIndexPropertyName = "_rt.Fault.Offset";
        private static readonly string ParameterIndexPropertyName = "Parameter Index";
        private static readonly string ModelPathPropertyName = "Model Path";
        private static readonly string SignalIndexPropertyName = "Signal Index";
        private static readonly string IndexPropertyName = "Index";
        /// <summary>
        /// Written by CompileModelSection and read back by CompileInternalModelMaps.
        /// </summary>
        private static readonly string ModelTableOffsetPropertyName = "_rt.Mdl.Table.Offset";
        private static readonly string GroupPropertyName = "Group";

        /// <summary>
        /// This method is used to compile the Internal Model Table layout
        /// <remarks>
        /// This method is applicable only for ExecModels with VeriStand.Model as implementation.
        /// No validations are done to ascertain if the provided BaseNodeType is a Model Root.
        /// </remarks>
        /// </summary>
        /// <param name="model">System definition storage node. ExecModel Root</param>
        /// <param name="tableIndex">Index into the internal table to be incremented, consumed and recomputed ADVANCED USER ONLY</param>
        /// <param name="executionVariablesLength">Length of execution variables as a count of metadata entries.</param>
        /// <param name="executionVariablesDataIndex">Index into the data plane indicating start of the Execution Variables and 
        /// defining the order as they appear in the model table.</param>
        /// <param name="executionVariablesBufferIndex">Index into the buffer plane for the start of the execution variables and 
        /// defining the order as they appear in the model table.</param>
        /// <param name="signalsLength">Length of Layout of internal section of the model table containing the probed signal (logged or dynamic) information as a count of metadata entries.</param>
        /// <param name="signalsDataIndex">Index into the data plane indicating start of the signals and 
        /// defining the order as they appear in the model table.</param>
        /// <param name="signalsBufferIndex">Index into the buffer plane for the start of the signals and 
        /// defining the order as they appear in the model table.</param>
        /// <param name="outportsLength">Length of Layout of internal section of the model table containing port channel information as a count of metadata entries.</param>
        /// <param name="outportsDataIndex">Index into the data plane indicating start of the outports and
        /// defining the order as they appear in the model table.</param>
        /// <param name="outportsBufferIndex">Index into the buffer plane for the start of the outports and 
        /// defining the order as they appear in the model table.</param>
        /// <param name="inportsLength">Length of Layout of internal section of the model table containing imported port channel information as a count of metadata entries.</param>
        /// <param name="inportsDataIndex">Index into the data plane indicating start of the inports and 
        /// defining the order as they appear in the model table.</param>
        /// <param name="inportsBufferIndex">Index into the buffer plane for the start of the inports and 
        /// defining the order as they appear in the model table.</param>
        /// <returns>returns an Error</returns>
        public static Error CompileModelTableIndices(
            BaseNodeType model,
            
            ref int tableIndex,
            
            out int executionVariablesLength,
            out int executionVariablesDataIndex,
            out int executionVariablesBufferIndex,

            out int signalsLength,
            out int signalsDataIndex,
            out int signalsBufferIndex,
            
            out int outportsLength,
            out int outportsDataIndex,
            out int outportsBufferIndex,

            out int inportsLength,
            out int inportsDataIndex,
            out int inportsBufferIndex
            )
        {
            // Sections that are not found keep length 0 and indexes of -1.
            executionVariablesLength = 0;
            executionVariablesDataIndex = -1;
            executionVariablesBufferIndex = -1;
            signalsLength = 0;
            signalsDataIndex = -1;
            signalsBufferIndex = -1;
            outportsLength = 0;
            outportsDataIndex = -1;
            outportsBufferIndex = -1;
            inportsLength = 0;
            inportsDataIndex = -1;
            inportsBufferIndex = -1;

            // Table layout order is fixed: inports, outports, two reserved entries, probed
            // signals, then locals. Each channel takes RowDim * ColDim entries.
            BaseNodeType iportSection = model.FindNodeMatchGUID("03D3B9E3-1485-13A6-56035B19B2245EB3", false).FirstOrDefault();
            if (iportSection != null)
            {
                // For example, with tableIndex 10 and inports of 1x1 and 2x3 channels,
                // inportsBufferIndex is 10, tableIndex ends at 17 and inportsLength is 7.
                inportsBufferIndex = tableIndex;
                // Inports and outports are compiled in data-index order; signals and locals keep
                // traversal order.
                Error result = CompileModelSection(iportSection as SectionType, true, ref tableIndex, out inportsDataIndex);
                if (result.IsError)
                {
                    // On error, tableIndex has already advanced past the sections compiled so far.
                    return result;
                }

                inportsLength = tableIndex - inportsBufferIndex;
            }

            BaseNodeType oportSection = model.FindNodeMatchGUID("03D3B9F3-1485-13A6-5698C14838D6AA3C", false).FirstOrDefault();
            if (oportSection != null)
            {
                outportsBufferIndex = tableIndex;
                Error result = CompileModelSection(oportSection as SectionType, true, ref tableIndex, out outportsDataIndex);
                if (result.IsError)
                {
                    return result;
                }

                outportsLength = tableIndex - outportsBufferIndex;
            }

           
            signalsBufferIndex = tableIndex; // save starting index
            tableIndex += 2; // 2 entries contain data index and index+length for logged data
                             // left to be consumed by the linktimecompiler.
           
            BaseNodeType probeSection = model.FindNodeMatchGUID("03D3BA31-1485-13A6-567CA69E9D2E71D5", false).FirstOrDefault();
            if (probeSection != null)
            {
                Error result = CompileModelSection(probeSection as SectionType, false, ref tableIndex, out signalsDataIndex);
                if (result.IsError)
                {
                    return result;
                }

                // signalsLength includes the two reserved entries because it is measured from
                // signalsBufferIndex. For example, buffer index 17 with probes totalling 4 entries
                // gives tableIndex 23 and signalsLength 6. Without a probe section the entries are
                // still reserved, but signalsLength stays 0.
                signalsLength = tableIndex - signalsBufferIndex;
            }

            BaseNodeType localsSection = model.FindNodeMatchGUID("03D3BA9F-1485-13A6-56E3D5196780015F", false).FirstOrDefault();
            if (localsSection != null)
            {
                executionVariablesBufferIndex = tableIndex;
                Error result = CompileModelSection(localsSection as SectionType, false, ref tableIndex, out executionVariablesDataIndex);
                if (result.IsError)
                {
                    return result;
                }

                executionVariablesLength = tableIndex - executionVariablesBufferIndex;
            }

            return Error.NoError;
        }

        /// <summary>
        /// Given a target this method computes the node path, length, data offset for all faultable channels in the targets scope.
        /// </summary>
        /// <param name="target">Target node</param>
        /// <param name="faultIndices"> Array of fault indices (uint)</param>
        /// <param name="lengths"> Array of fault lengths (uint). 
        ///  A length combinding all subs and dims. </param>
        /// <param name="dataIndices"> Array of fault data offsets (uint) </param>
        /// <returns></returns>
        public static Error GetFaultMapInfo(BaseNodeType target, out int[] faultIndices, out int[] lengths, out int[] dataIndices)
        {
            // Out arrays are parallel, one entry per faultable channel in traversal order. A
            // channel missing either compiled index returns an error with the out arrays empty,
            // discarding entries gathered so far.
            faultIndices = new int[0];
            lengths = new int[0];
            dataIndices = new int[0];

            List<int> faultIndexList = new List<int>();
            List<int> lengthsList = new List<int>();
            List<int> dataIndexList = new List<int>();

            using (TraverseNodes traverse = new TraverseNodes(TraversalMode.ResolveReferencesToOriginal, target,
                new TravNdMatchChannelFilter(TravNdMatchChannelFilter.ChannelFilterType.Faultable)))
            {
                while (traverse.Next())
                {
                    ChannelType channel = traverse.Current() as ChannelType;
                    int faultIndex;
                    if (!channel.GetI32Property(FaultIndexPropertyName, out faultIndex))
                    {
                        return new Error(ErrorCode.InternalError, "Fault index not compiled for faultable channels.");
                    }

                    faultIndexList.Add(faultIndex);

                    int dataIndex;
                    if (!channel.GetI32Property(DataIndexPropertyName, out dataIndex))
                    {
                        return new Error(ErrorCode.InternalError, "Data index not compiled for channel");
                    }

                    dataIndexList.Add(dataIndex);

                    // The length counts every element of the channel; a 2x3 channel gives 6.
                    lengthsList.Add(channel.ColDim * channel.RowDim);
                }
            }

            faultIndices = faultIndexList.ToArray();
            dataIndices = dataIndexList.ToArray();
            lengths = lengthsList.ToArray();

            return Error.NoError;
        }

        /// <summary>
        /// Given an execution model node this method computes the node path, length, data offset for all probed channels
        /// in the execution model scope.
        /// </summary>
        /// <param name="model">Model node from which probed signals Information needs to be extracted.</param>
        /// <param name="modelPaths">Array of paths of probed signals</param>
        /// <param name="signalIndices">Array of computed probed signals indices</param>
        /// <param name="rowDims">Array of computed row dims of of probed signals in above order</param>
        /// <param name="colDims">Array of computed col dims of of probed signals in above order</param>
        /// <returns>returns an Error</returns>
        public static Error GetProbedSignalInfo(BaseNodeType model, out string[] modelPaths, out int[] signalIndices, out int[] rowDims, out int[] colDims)
        {
            // Arrays are parallel, one entry per channel under the probe section in traversal
            // order. With no probe section all four are empty.
            SectionType probeSection = model.FindNodeMatchGUID("03D3BA31-1485-13A6-567CA69E9D2E71D5", false).FirstOrDefault() as SectionType;
            if (probeSection != null)
            {
                List<string> modelPathList = new List<string>();
                List<int> signalIndexList = new List<int>();
                List<int> rowDimsList = new List<int>();
                List<int> colDimsList = new List<int>();

                using (TraverseNodes traverse = new TraverseNodes(TraversalMode.ResolveReferencesToOriginal, probeSection,
                    new TravNdMatchNodeTypeFilter(NodeType.Channel)))
                {
                    while (traverse.Next())
                    {
                        ChannelType channel = traverse.Current() as ChannelType;
                        string modelPath;
                        channel.GetStringProperty(ModelPathPropertyName, out modelPath);
                        modelPathList.Add(modelPath);

                        int signalIndex;
                        channel.GetI32Property(SignalIndexPropertyName, out signalIndex);
                        signalIndexList.Add(signalIndex);

                        rowDimsList.Add(channel.RowDim);
                        colDimsList.Add(channel.ColDim);
                    }
                }

                modelPaths = modelPathList.ToArray();
                signalIndices = signalIndexList.ToArray();
                rowDims = rowDimsList.ToArray();
                colDims = colDimsList.ToArray();
            }
            else
            {
                modelPaths = new string[0];
                signalIndices = new int[0];
                rowDims = new int[0];
                colDims = new int[0];
            }

            return Error.NoError;
        }

        /// <summary>
        /// Given an execution model node this method computes the imported parameters information
        /// </summary>
        /// <param name="model">model node from which imported parameters information needs to be extracted.</param>
        /// <param name="modelPaths">Array of paths of imported parameters</param>
        /// <param name="parameterIndices">Array of computed imported parameter indices</param>
        /// <param name="rowDims">Array of computed row dims of of imported parameters in above order</param>
        /// <param name="colDims">Array of computed col dims of of imported parameters in above order</param>
        /// <param name="dataIndices">Lin time offset of the parameters</param>
        /// <returns>returns an Error</returns>
        public static Error GetImportedParameterInfo(BaseNodeType model, out string[] modelPaths, out int[] parameterIndices, out int[] rowDims, out int[] colDims, out int[] dataIndices)
        {
            // Arrays are parallel, one entry per channel under the import section in traversal
            // order. dataIndices holds each channel's compiled data offset. With no import section
            // all five are empty.
            SectionType importSection = model.FindNodeMatchGUID("03D3BB0C-1485-13A6-56E10CEFF755E7D3", false).FirstOrDefault() as SectionType;
            if (importSection != null)
            {
                List<string> modelPathList = new List<string>();
                List<int> parameterIndexList = new List<int>();
                List<int> rowDimsList = new List<int>();
                List<int> colDimsList = new List<int>();
                List<int> dataIndexList = new List<int>();

                TravNdMatchNodeTypeFilter channelNodeFilter = new TravNdMatchNodeTypeFilter(NodeType.Channel);

                using (TraverseNodes traverse = new TraverseNodes(TraversalMode.ResolveReferencesToOriginal, importSection,
                        channelNodeFilter))
                {
                    while (traverse.Next())
                    {
                        ChannelType channel = traverse.Current() as ChannelType;
                        string modelPath;
                        channel.GetStringProperty(ModelPathPropertyName, out modelPath);
                        modelPathList.Add(modelPath);

                        int parameterIndex;
                        channel.GetI32Property(ParameterIndexPropertyName, out parameterIndex);
                        parameterIndexList.Add(parameterIndex);

                        int dataIndex;
                        channel.GetI32Property(DataIndexPropertyName, out dataIndex);
                        dataIndexList.Add(dataIndex);

                        rowDimsList.Add(channel.RowDim);
                        colDimsList.Add(channel.ColDim);
                    }
                }

                modelPaths = modelPathList.ToArray();
                parameterIndices = parameterIndexList.ToArray();
                rowDims = rowDimsList.ToArray();
                colDims = colDimsList.ToArray();
                dataIndices = dataIndexList.ToArray();
            }
            else
            {
                modelPaths = new string[0];
                parameterIndices = new int[0];
                rowDims = new int[0];
                colDims = new int[0];
                dataIndices = new int[0];
            }

            return Error.NoError;
        }

        private class PortInformation
        {
            internal string ModelPath { get; set; }
            internal int RowDims { get; set; }
            internal int ColDims { get; set; }
        }

        /// <summary>
        /// Given an execution model node this method computes the node path, length, data offset for all ports
        /// in the execution model scope.
        /// </summary>
        /// <param name="portSection">Model section whose ports directly associated with it need to be extracted.</param>
        /// <param name="modelPaths">Array of paths of ports</param>
        /// <param name="indices">Array of computed port indices</param>
        /// <param name="rowDims">Array of computed row dims of of ports in above order</param>
        /// <param name="colDims">Array of computed col dims of of ports in above order</param>
        /// <returns>returns an Error</returns>
        public static Error GetPortInfo(BaseNodeType portSection, out string[] modelPaths, out int[] indices, out int[] rowDims, out int[] colDims)
        {
            // The set of common properties are as follows
            // index, path, row dims and col dims

            Dictionary<int, PortInformation> portCache = new Dictionary<int, PortInformation>();
            // Channels sharing the same Index property form one port. The first channel fixes the
            // path and dims, and later ones flatten the port into a single column count with
            // RowDims -1.
            using (TraverseNodes traverse = new TraverseNodes(TraversalMode.ResolveReferencesToOriginal, portSection,
                    new TravNdMatchNodeTypeFilter(NodeType.Channel)))
            {
                while (traverse.Next())
                {
                    ChannelType channel = traverse.Current() as ChannelType;

                    int multiPortIndex;
                    channel.GetI32Property(IndexPropertyName, out multiPortIndex);
                    if (portCache.ContainsKey(multiPortIndex))
                    {
                        PortInformation portInformation = portCache[multiPortIndex];
                        // For bundles, we set the RowDims to -1. Because RowDims information is lost in concatenation.
                        if (portInformation.RowDims != -1)
                        {
                            // For example, a 2x3 channel followed by a 1x4 channel with the same
                            // index gives ColDims 6 after flattening, then 10, with RowDims -1.
                            // Flattening happens only once, on the second channel.
                            portInformation.ColDims *= portInformation.RowDims;
                            portInformation.RowDims = -1;
                        }

                        portInformation.ColDims += (channel.ColDim * channel.RowDim);
                    }
                    else
                    {
                        PortInformation portInformation = new PortInformation();

                        string endpointPath;
                        channel.GetStringProperty(ModelPathPropertyName, out endpointPath);
                        portInformation.ModelPath = endpointPath;
                        portInformation.RowDims = channel.RowDim;
                        portInformation.ColDims = channel.ColDim;

                        portCache.Add(multiPortIndex, portInformation);
                    }
                }
            }

            int portCount = portCache.Count;

            modelPaths = new string[portCount];
            indices = new int[portCount];
            rowDims = new int[portCount];
            colDims = new int[portCount];

            int i = 0;
            // indices[i] carries each port's Index, which identifies the entry independently of
            // its position in the arrays.
            foreach (var entry in portCache)
            {
                indices[i] = entry.Key;
                modelPaths[i] = entry.Value.ModelPath;
                rowDims[i] = entry.Value.RowDims;
                colDims[i] = entry.Value.ColDims;

                i++;
            }

            return Error.NoError;
        }

        /// <summary>
        /// Given an execution model node this method computes the sets of src data indices and target data indices for maps between 
        /// models that are in the same system definition.
        /// </summary>
        /// <param name="model">Model Root from which information needs to be extracted.</param>
        /// <param name="mapLengths">Array of lengths of the maps between models that are in the same system definition in the order of determination</param>
        /// <param name="sourceIndices">Array of source start data index for all maps</param>
        /// <param name="targetIndices">Array of target start data index for all maps</param>
        /// <returns>returns an Error</returns>
        public static Error CompileInternalModelMaps(BaseNodeType model, out int[] mapLengths, out int[] sourceIndices, out int[] targetIndices)
        {
            // Reads model table offsets written by CompileModelSection, so
            // CompileModelTableIndices must already have run for both the source and target
            // models. Out arrays are parallel, one entry per qualifying inport map.
            mapLengths = new int[0];
            sourceIndices = new int[0];
            targetIndices = new int[0];

            List<int> lengths = new List<int>();
            List<int> sourceNode = new List<int>();
            List<int> targetNode = new List<int>();

            int numberOfExecutionTargetsInSystemDefinition;

            // A missing or non-positive Group value on the model yields empty arrays.
            if (model.GetI32Property(GroupPropertyName, out numberOfExecutionTargetsInSystemDefinition)
                && numberOfExecutionTargetsInSystemDefinition > 0)
            {
                SectionType inportSection = model.FindNodeMatchGUID("03D3B9E3-1485-13A6-56035B19B2245EB3", false).FirstOrDefault() as SectionType;
                if (inportSection != null)
                {
                    using (TraverseNodes traverse = new TraverseNodes(TraversalMode.ResolveReferencesToOriginal, inportSection,
                                            new TravNdMatchChannelFilter(TravNdMatchChannelFilter.ChannelFilterType.Writable)))
                    {
                        while (traverse.Next())
                        {
                            ChannelType inportChannel = traverse.Current() as ChannelType;

                            // Only writable inport channels are considered, and only their first
                            // data source property is followed.
                            string[] datasourceTypes = inportChannel.GetAllPropertiesWithType(PropertyContent.DataSource);

                            // Relationship is one endpoint or export to convert to one source.
                            if (datasourceTypes.Length > 0)
                            {
                                BaseNodeType dataSource;
                                // Read-only they will find the source reference relationship.
                                if (inportChannel.GetDataSourceNodeValue(datasourceTypes[0], out dataSource)
                                    && dataSource != null)
                                {
                                    ChannelType dataSourceChannel = NodeLookup.ResolveToAChannel(dataSource);
                                    if (dataSourceChannel == null)
                                    {
                                        return new Error(ErrorCode.BadDataSourceReference,
                                            dataSource.NodePath);
                                    }

                                    string nodeTypeGuid = dataSourceChannel.TypeGUID;

                                    // General channel and fault going to export channels follow the same rules
                                    if (nodeTypeGuid == "03D3B995-1485-13A6-56ABA0860ADF91DF"
                                        || nodeTypeGuid == "03D3B9B4-1485-13A6-568B54858FA75EDA"
                                        || nodeTypeGuid == "03D3BAAE-1485-13A6-5606A77AB57A7FC9"
                                        || nodeTypeGuid == "8e7cc8ad-0a9f-4b63-b5f0-59c025358253")
                                    {
                                        // Connection must be from one model to another model. 
                                        // We detect this by looking for a common section.
                                        BaseNodeType dataSourceSection;
                                        // Fails when no ancestor section with this GUID exists
                                        // above the source channel.
                                        if (!dataSourceChannel.FindGUIDUp("03D3B9C4-1485-13A6-561FC9BB21813875", out dataSourceSection)
                                            || dataSourceSection == null)
                                        {
                                            return new Error(ErrorCode.InternalError, "Internal error. Model channel found without an owning model");
                                        }

                                        // Obtain the owning target of the source model section.
                                        int sourceLocation;
                                        if (!dataSourceSection.GetI32Property(GroupPropertyName, out sourceLocation))
                                        {
                                            // A source section without Group counts as location 0.
                                            // Since 0 is always below the positive count checked
                                            // above, such a section is treated as local.
                                            sourceLocation = 0;
                                        }

                                        // I am intersted in all local-to-local connections, which means the source
                                        // target location must be less than the number of execution targets in the defintion.
                                        if (sourceLocation < numberOfExecutionTargetsInSystemDefinition)
                                        {
                                            // The length counts all elements of the source; a 4x1
                                            // source gives 4.
                                            lengths.Add(dataSourceChannel.RowDim * dataSourceChannel.ColDim);

                                            // The compiled channel offsets are temporary in the source model.
                                            int sourceChannelIndex;
                                            if (!dataSourceChannel.GetI32Property(ModelTableOffsetPropertyName, out sourceChannelIndex))
                                            {
                                                return new Error(ErrorCode.InternalError,
                                                    "Internal error. Expected model table offsets not found.");
                                            }

                                            sourceNode.Add(sourceChannelIndex);

                                            // Obtain target channel info
                                            int targetChannelIndex;
                                            if (!inportChannel.GetI32Property(ModelTableOffsetPropertyName, out targetChannelIndex))
                                            {
                                                return new Error(ErrorCode.InternalError,
                                                    "Internal error. Expected model table offsets not found.");
                                            }

                                            targetNode.Add(targetChannelIndex);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            mapLengths = lengths.ToArray();
            sourceIndices = sourceNode.ToArray();
            targetIndices = targetNode.ToArray();

            return Error.NoError;
        }

        /// <summary>
        /// Compiles model channels in the order of declaration as they appear in the system storage. 
        /// </summary>
        /// <param name="section">Section whose channels need to be compiled</param>
        /// <param name="sortChannels">Flag indicated if channel ought to be compiled 
        /// in the order of the input data assigned to the channel</param>
        /// <param name="tableIndex">Index into the internal table to be incremented, consumed and recomputed,</param>
        /// <param name="sectionDataIndex">Index into the data plane indicating start of the section in the order channels appear in the model table.</param>
        /// <returns>returns an Error</returns>
        static Error CompileModelSection(SectionType section, bool sortChannels, ref int tableIndex, out int sectionDataIndex)
        {
            // An empty section leaves sectionDataIndex at -1 and tableIndex unchanged.
            sectionDataIndex = -1;

            List<ChannelType> channelList = new List<ChannelType>();

            using (TraverseNodes traverse = new TraverseNodes(TraversalMode.ResolveReferencesToOriginal, section,
                                new TravNdMatchNodeTypeFilter(NodeType.Channel)))
            {
                while (traverse.Next())
                {
                    channelList.Add(traverse.Current() as ChannelType);
                }
            }
                     
            // For input data channels, we want to sort according to their data index. The data index
            // is the order the channels are defined in SysLink.
            if (sortChannels)
            {
                // Orders channels by their data index, which is their input data order. The
                // property is read on every comparison.
                channelList.Sort((x, y) =>
                    {
                        int xIndex;
                        x.GetI32Property(DataIndexPropertyName, out xIndex);

                        int yIndex;
                        y.GetI32Property(DataIndexPropertyName, out yIndex);

                        return xIndex.CompareTo(yIndex);
                    });
            }

            bool first = true;

            // Compile to database
            foreach (ChannelType channel in channelList)
            {
                // Model index offsets are always temporary
                channel.SetI32Property(ModelTableOffsetPropertyName, tableIndex);
                // Each channel occupies RowDim * ColDim consecutive table entries; a 2x2 channel
                // starting at 12 moves tableIndex to 16.
                tableIndex += channel.RowDim * channel.ColDim;

                // sectionDataIndex comes from the first channel in the final order. That is the
                // smallest data index when sorted, otherwise the first channel in traversal order.
                if (first)
                {
                    first = false;

                    // Computed data index
                    channel.GetI32Property(DataIndexPropertyName, out sectionDataIndex);
                }
            }

            return Error.NoError;
        }

    }

}
