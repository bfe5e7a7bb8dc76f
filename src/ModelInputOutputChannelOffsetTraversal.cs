using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using NationalInstruments.VeriStand.SystemStorage;

namespace NationalInstruments.VeriStand.Compiler
{
    /// <summary>
    /// Traverses a model input or output element and ensures that the channels
    /// under it are in the order in which they are expected (as explained by 
    /// the CTI). Calls target specific implementation of "ProcessChannel" on the 
    /// TargetCompiledInfo object, during traversal
    /// </summary>
    internal class ModelInputOutputChannelOffsetTraversal : IVisitorWithInspection
    {
        #region Data Members

        /// <summary>
        /// The target compiled info used to process the channels
        /// </summary>
        TargetCompiledInfo m_targetCompiledInfo;

        #endregion

        #region Init and construction

        /// <summary>
        /// Internal constructor so only the compile utility can create the objects.
        /// </summary>
        internal ModelInputOutputChannelOffsetTraversal(TargetCompiledInfo targetCompiledInfo)
        {
            m_targetCompiledInfo = targetCompiledInfo;
        }

        #endregion

        #region Data Members

        // This is being removed, currenlty still writing to the system definition and relying on this property 
        // in the project extensibility library until we can refactor how we handle differently ordered and differently sized, yet related, channels
        private static String _indexProperty = "Index";

        #endregion

        #region Private Helpers

        private void parseVectorChannelName(string vectChannelName, out int row, out int col, Regex parseVector,
            Regex parseDecimal)
        {
            row = 0;
            col = 0;

            Match vectorString = parseVector.Match(vectChannelName);
            if (vectorString.Success)
            {
                // Digits are searched only inside the trailing "(r,c)" text, so digits elsewhere
                // in the channel name are never taken as row or column.
                string matchString = vectorString.Value;
                Match decimalString = parseDecimal.Match(matchString);

                if (decimalString.Success)
                {
                    // TryParse leaves 0 on failure, so digits too long for an int give row 0
                    // instead of throwing.
                    int.TryParse(decimalString.Value, out row);

                    // The second number in the suffix is the column; the vector pattern guarantees
                    // two numbers once it has matched.
                    decimalString = decimalString.NextMatch();
                    if (decimalString.Success)
                    {
                        int.TryParse(decimalString.Value, out col);
                    }
                }
            }
            else
            {
                throw new Exception("Port " + vectChannelName + " is not a vector channel");
            }
        }

        /// <summary>
        /// Handles the ordering of the channels for proper creation of the channel hierarchy.
        /// We're not really supporting vector ports with multiple lengths on the target at this 
        /// point, but this supports it up through compile utility generator right now.
        /// </summary>
        /// <returns>Channel hierarchy in proper order</returns>
        private ChannelOffsetBlankResult ProcessInputOutputChannels(ref List<ChannelType> unorderedList)
        {
            // Only a name ending in a digits-only "(row,col)" suffix, such as "Out(3,1)", matches;
            // any other channel name makes the comparer throw, and List.Sort reports that as an
            // InvalidOperationException wrapping it.
            Regex parseVector = new Regex(@"\(\d+,\d+\)$");
            Regex parseDecimal = new Regex(@"\d+");

            // This is being removed, currenlty still writing to the system definition and relying on this property 
            // in the project extensibility library until we can refactor how we handle differently ordered and differently sized, yet related, channels
            unorderedList.Sort(
                delegate(ChannelType x, ChannelType y)
                {
                    // Sort may compare an element with itself, so the same object is reported
                    // equal before its name is parsed.
                    if (x.IsReferenceSameObject(y))
                    {
                        return 0;
                    }

                    int xInd = -1;
                    x.GetI32Property(_indexProperty, out xInd);

                    int yInd = -1;
                    y.GetI32Property(_indexProperty, out yInd);

                    // Channels that share an Index are ordered by column first, then by row, so
                    // (1,1), (2,1), (1,2), (2,2) is the resulting order.
                    if (xInd == yInd)
                    {
                        int row;
                        int col;
                        parseVectorChannelName(x.Name, out row, out col, parseVector, parseDecimal);
                        int row2;
                        int col2;
                        parseVectorChannelName(y.Name, out row2, out col2, parseVector, parseDecimal);
                        if (col == col2)
                        {
                            return row.CompareTo(row2);
                        }
                        return col.CompareTo(col2);
                    }
                    return xInd.CompareTo(yInd);
                });

            // ProcessChannel sees channels in the sorted order: by Index, then column, then row.
            foreach (ChannelType channel in unorderedList)
            {
                m_targetCompiledInfo.ProcessChannel(channel);
            }

            return new ChannelOffsetBlankResult();
        }

        #endregion

        #region IVisitorWithInspection

        public IInspectorResult Visit(BaseNodeType element)
        {
            throw new InvalidOperationException();
        }

        public IInspectorResult Visit(ChannelType element)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Collects this section's own channels first, then each child section's channels in child
        /// order, recursing through Accept. Only sections are expected; every other Visit overload
        /// throws.
        /// </summary>
        public IInspectorResult Visit(SectionType element)
        {
            List<ChannelType> channels = new List<ChannelType>();

            #region Child Channels
            if (element.Channel != null)
            {
                foreach (ChannelType channel in element.Channel)
                {
                    channels.Add(channel);
                }
            }
            #endregion

            #region Child Sections
            if (element.Section != null)
            {
                foreach (SectionType childSection in element.Section)
                {
                    // Every child section must hand back a ChannelOffsetListResult; a nested
                    // inputs or outputs section returns a blank result instead, which ends the
                    // traversal with this exception.
                    ChannelOffsetListResult childIn = childSection.Accept(this) as ChannelOffsetListResult;

                    if (childIn == null)
                    {
                        throw new InvalidCastException("Unexpected exception, traversing under models inputs or outputs should get channel hierarchy back");
                    }

                    channels.AddRange(childIn.ChannelHierarchy);
                }
            }
            #endregion

            // we are inspecting the model inputs or model outputs, need to 
            // ensure that the channels are sorted properly
            if (element.TypeGUID == "03D3B9E3-1485-13A6-56035B19B2245EB3" ||
                element.TypeGUID == "03D3B9F3-1485-13A6-5698C14838D6AA3C")
            {
                // For these two section types the gathered channels are sorted and handed to the
                // target, and a blank result replaces the list, so the parent receives no channels
                // from here.
                return ProcessInputOutputChannels(ref channels);
            }
            else
            {
                return new ChannelOffsetListResult(channels);
            }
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
