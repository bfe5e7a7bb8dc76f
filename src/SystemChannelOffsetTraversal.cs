using System;
using System.Collections.Generic;
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.Compiler
{
    /// <summary>
    /// Traverses the system definition under "System Channels" to produce the channel
    /// hierarchy. This is mostly used to sort the channels in the order expected by the
    /// target (looked to the CTI). The actual processing of the channels is done in
    /// CompiledData (target specific subclass), which are called during normal tree traversal.
    /// </summary>
    internal class SystemChannelOffsetTraversal : IVisitorWithInspection
    {
        #region Data Members

        private TargetCompiledInfo m_targetCompiledInfo;

        /// <summary>
        /// Names of the system channels in the order the target expects; each must match the name
        /// of one child channel of the visited section.
        /// </summary>
        private string[] m_compileOrder;

        #endregion

        #region Init and construction

        /// <summary>
        /// Internal constructor so only the compile utility can create the objects.
        /// </summary>
        internal SystemChannelOffsetTraversal(TargetCompiledInfo targetCompiledInfo, string[] systemChannelsCompileOrder)
        {
            m_targetCompiledInfo = targetCompiledInfo;
            m_compileOrder = systemChannelsCompileOrder;
        }

        #endregion

        #region IVisitorWithInspection

        /// <summary>
        /// Only the System Channels section is traversed, so every other node kind throws.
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
            // Duplicate channel names make Add throw ArgumentException.
            Dictionary<string, ChannelType> systemChannelSortedByName = new Dictionary<string, ChannelType>();

            #region Child Channels
            // A section without channels counts as zero, so the compile order must then be empty.
            if (element.Channel != null)
            {
                foreach (ChannelType channel in element.Channel)
                {
                    systemChannelSortedByName.Add(channel.Name, channel);
                }
            }

            #endregion

            // The counts must agree; a name missing from the section then fails the lookup below
            // with KeyNotFoundException.
            if (systemChannelSortedByName.Count != m_compileOrder.Length)
            {
                throw new ArgumentException();
            }

            // Channels are processed in compile order, not in their order in the section.
            foreach (string sysChannel in m_compileOrder)
            {
                m_targetCompiledInfo.ProcessChannel(systemChannelSortedByName[sysChannel]);
            }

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
            throw new NotImplementedException();
        }

        public IInspectorResult Visit(ParameterType element)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
