using System;
using System.Collections.Generic;
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.Compiler
{
    /// <summary>
    /// A visitor that traverses an SCXI chassis hierarchy. It determines a unique deployed channel for each 
    /// System Definition channel, and compiles the index of that deployed channel onto the descriptor of
    /// the System Definition channel.
    /// </summary>
    internal class SCXIChassisChannelOffsetTraversal : IVisitorWithInspection
    {
        private TargetCompiledInfo targetCompiledInfo;

        internal SCXIChassisChannelOffsetTraversal(TargetCompiledInfo targetCompiledInfo)
        {
            this.targetCompiledInfo = targetCompiledInfo;
        }

        #region IVisitorWithInspection Members

        /// <summary>
        /// Only SectionType is handled; every other node kind throws.
        /// </summary>
        public IInspectorResult Visit(BaseNodeType element)
        {
            throw new InvalidOperationException();
        }

        public IInspectorResult Visit(ChannelType element)
        {
            throw new InvalidOperationException();
        }

        public IInspectorResult Visit(SectionType element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            // Only the section type with this exact TypeGUID is accepted. Any other section is
            // rejected before any traversal.
            if (element.TypeGUID != "77550660-1485-13A6-566B70FDAD16361F")
            {
                throw new ArgumentException("This traversal should only process SCXI chassis nodes.");
            }

            // We want to iterate over all channels in a SCXI chassis so that we have a list of channels copied from the same
            // System Definition Channel (SDC). The channels copied from the same SDC must have a consistent "SCXI Index In Group"
            // property assigned to them; that is, the set of all channels copied from the same SDC must have a value of "SCXI 
            // Index In Group" such that the set of all such values is a complete, contiguous set with no missing elements.
            //
            // First, we iterate over all channels in the chassis and organize them into parallel lists categorized by GUID.
            // We do this because all channels copied from the same SCXI channel will have the same GUID. Secondly, we iterate
            // over each list of channels, and call TargetCompiledInfo.ProcessChannel on each channel. This is so that the
            // set of channels copied from the same SDC consistently have a value of "SCXI Index In Group".

            Dictionary<string, List<ChannelType>> parallelLists = new Dictionary<string, List<ChannelType>>();
            // The filter yields only Channel nodes, and references are resolved to their original
            // channel.
            using (TraverseNodes traversal = new TraverseNodes(TraversalMode.ResolveReferencesToOriginal,
                element, new TravNdMatchNodeTypeFilter(NodeType.Channel)))
            {
                while (traversal.Next())
                {
                    ChannelType currentChannel = traversal.Current() as ChannelType;
                    // The first channel seen with a given TypeGUID creates its list. Later ones
                    // append, so a chassis with no channels leaves the dictionary empty and
                    // nothing is processed.
                    if (!parallelLists.ContainsKey(currentChannel.TypeGUID))
                    {
                        parallelLists.Add(currentChannel.TypeGUID, new List<ChannelType>());
                    }
                    parallelLists[currentChannel.TypeGUID].Add(currentChannel);
                }
            }

            // Channels sharing a TypeGUID are processed back to back, so ProcessChannel sees each
            // group as one uninterrupted run. Within a group, traversal order is kept. The order
            // between groups is whatever the dictionary yields.
            foreach (List<ChannelType> channelList in parallelLists.Values)
            {
                foreach (ChannelType channel in channelList)
                {
                    targetCompiledInfo.ProcessChannel(channel);
                }
            }

            // The result carries nothing; the work is the side effect on targetCompiledInfo.
            return new ChannelOffsetBlankResult();
        }

        public IInspectorResult Visit(AliasType element)
        {
            throw new InvalidOperationException();
        }

        public IInspectorResult Visit(TargetType element)
        {
            throw new InvalidOperationException();
        }

        public IInspectorResult Visit(RootType element)
        {
            throw new InvalidOperationException();
        }

        public IInspectorResult Visit(TargetSectionsType element)
        {
            throw new InvalidOperationException();
        }

        public IInspectorResult Visit(ParameterType element)
        {
            throw new InvalidOperationException();
        }

        #endregion
    }

}
