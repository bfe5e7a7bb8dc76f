using System;
using System.Collections.Generic;
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.Compiler
{
    /// <summary>
    /// Traverses the system definition to create the offset in the ChannelHierarchy
    /// Calls some target specific implementations because the traversal order doesn't specify 
    /// realtime protocol specific ordering, ie which channel gets value0
    /// </summary>
    internal class TargetChannelOffsetTraversal : IVisitorWithInspection
    {
        #region Data Members

        /// <summary>
        /// The target compiled info to fill up
        /// </summary>
        private TargetCompiledInfo m_targetCompiledInfo;

        /// <summary>
        /// Keep track of the custom inspectors for the target sections
        /// </summary>
        private Dictionary<string, IVisitorWithInspection> m_customInspector;

        #endregion

        #region Construction and initialization

        /// <summary>
        /// Internal constructor so only the compile utility can create the objects.
        /// </summary>
        internal TargetChannelOffsetTraversal(TargetCompiledInfo targetCompiledInfo, string[] systemChannelsCompileOrder)
        {
            m_targetCompiledInfo = targetCompiledInfo;
            m_customInspector = new Dictionary<string, IVisitorWithInspection>();

            IVisitorWithInspection customInspector = new ModelInputOutputChannelOffsetTraversal(targetCompiledInfo);
            //Model Inputs and Outputs
            m_customInspector.Add("03D3B9E3-1485-13A6-56035B19B2245EB3", customInspector);
            // Model inputs and model outputs share one visitor instance, so both sections are
            // handled by the same object.
            m_customInspector.Add("03D3B9F3-1485-13A6-5698C14838D6AA3C", customInspector);
            //System Channels
            m_customInspector.Add("03D3B753-1485-13A6-56B10ED0820CF410", new SystemChannelOffsetTraversal(targetCompiledInfo, systemChannelsCompileOrder));
            //SCXI Chassis
            m_customInspector.Add("77550660-1485-13A6-566B70FDAD16361F", new SCXIChassisChannelOffsetTraversal(targetCompiledInfo));
        }


        #endregion

        #region Private Helpers

        /// <summary>
        /// Visits element hierarchies to create the channel hierarchy
        /// </summary>
        private void visitHierarchyForChannel(BaseNodeType element)
        {
            IVisitorWithInspection customInspectorVisitor = null;
            
            // The lookup is by the section's TypeGUID. A section type with no custom inspector
            // falls back to this visitor, which assigns offsets in plain child order.
            if(m_customInspector.TryGetValue(element.TypeGUID, out customInspectorVisitor))
            {
                //Run the custom inspector visitor if it exists
                element.Accept(customInspectorVisitor);
            }
            else
            {
                //Run 'this' custom visitor. 
                //This will basically just increments target channel hiearchy and processes the channel.
                element.Accept(this);
            }
        }



        #endregion

        #region IVisitorWithInspection

        /// <summary>
        /// Only targets and sections are expected to reach this visitor. Any other node type
        /// arriving here means the traversal was entered at the wrong level.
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
            #region Target Section Properties
            m_targetCompiledInfo.ProcessNodeProperties(element);
            #endregion

            #region Child Channels
            // Channels are processed before child sections, so a section's own channels get lower
            // offsets than anything nested beneath it.
            if (element.Channel != null)
            {
                foreach (ChannelType channel in element.Channel)
                {
                    m_targetCompiledInfo.ProcessChannel(channel);
                }
            }
            #endregion

            #region Child Sections
            if (element.Section != null)
            {
                foreach (SectionType childSection in element.Section)
                {
                    visitHierarchyForChannel(childSection);
                }
            }
            #endregion

            return new ChannelOffsetBlankResult();
        }

        public IInspectorResult Visit(AliasType element)
        {
            throw new InvalidOperationException();
        }

        public IInspectorResult Visit(TargetType element)
        {
            #region Target Section Properties

            m_targetCompiledInfo.ProcessNodeProperties(element);

            #endregion

            #region Target Sections

            if (element.Section != null)
            {
                //Target needs to run through the VeriStand system channels first so they always
                //get the first available channel index.
                List<SectionType> sortedSections = new List<SectionType>();
                // Offsets are handed out in visit order, so the order of this list decides which
                // channels get the lowest indices.
                foreach (SectionType section in element.Section)
                {
                    //VeriStand system channels is 03D3B753-1485-13A6-56B10ED0820CF410
                    if (section.TypeGUID == "03D3B753-1485-13A6-56B10ED0820CF410")
                    {
                        // Inserting at 0 moves the system channels section ahead of all others.
                        // The other sections keep their relative order.
                        sortedSections.Insert(0, section);
                    }
                    else
                    {
                        sortedSections.Add(section);
                    }
                }

                // The system channels section is visited first so its channels take the first
                // available indices.
                foreach (SectionType section in sortedSections)
                {
                    visitHierarchyForChannel(section);
                }
            }

            #endregion
            return new ChannelOffsetBlankResult();
        }

        public IInspectorResult Visit(TargetSectionsType element)
        {
            throw new InvalidOperationException();
        }

        public IInspectorResult Visit(RootType element)
        {
            throw new InvalidOperationException();
        }

        public IInspectorResult Visit(ParameterType element)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
