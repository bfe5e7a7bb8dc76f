// Stand-in for VeriStand's assembly NationalInstruments.VeriStand.SystemStorage: walks over a node
// tree with filters. Written from what src/ calls; not VeriStand's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.VeriStand.SystemStorage
{
    public enum TraversalMode { DepthFirstPreorder, LEAF_ONLY, ResolveReferencesToOriginal }

    public interface ITraverseNodeFilter
    {
        bool Matches(BaseNodeType node);
    }

    public class TravNdMatchNodeTypeFilter : ITraverseNodeFilter
    {
        private readonly NodeType m_nodeType;

        public TravNdMatchNodeTypeFilter(NodeType nodeType)
        {
            m_nodeType = nodeType;
        }

        public bool Matches(BaseNodeType node)
        {
            return node.GetNodeType() == m_nodeType;
        }
    }

    /// <summary>Matches nodes that hold a property of the given content.</summary>
    public class TravNdMatchPropertyType : ITraverseNodeFilter
    {
        private readonly PropertyContent m_content;

        public TravNdMatchPropertyType(PropertyContent content)
        {
            m_content = content;
        }

        public bool Matches(BaseNodeType node)
        {
            return node.GetAllPropertiesWithType(m_content).Length > 0;
        }
    }

    public class TravNdMatchChannelFilter : ITraverseNodeFilter
    {
        public enum ChannelFilterType { Faultable, Writable }

        private readonly ChannelFilterType m_filterType;

        public TravNdMatchChannelFilter(ChannelFilterType filterType)
        {
            m_filterType = filterType;
        }

        public bool Matches(BaseNodeType node)
        {
            ChannelType channel = node as ChannelType;
            return channel != null && (m_filterType == ChannelFilterType.Faultable ? channel.IsFaultable : channel.IsWritable);
        }
    }

    public class TravNdCompoundFilter : ITraverseNodeFilter
    {
        public enum CompoundEvaluation { AndEvaluation }

        private readonly ITraverseNodeFilter[] m_filters;

        public TravNdCompoundFilter(ITraverseNodeFilter[] filters, CompoundEvaluation evaluation)
        {
            m_filters = filters;
        }

        public bool Matches(BaseNodeType node)
        {
            return m_filters.All(filter => filter.Matches(node));
        }
    }

    /// <summary>
    /// A preorder walk from a start node, the start node included, yielding the nodes that pass the filter.
    /// LEAF_ONLY yields leaves only; ResolveReferencesToOriginal yields an alias's channel in its place.
    /// </summary>
    public sealed class TraverseNodes : IDisposable
    {
        private readonly IEnumerator<BaseNodeType> m_nodes;

        public TraverseNodes(TraversalMode mode, BaseNodeType start, ITraverseNodeFilter filter)
        {
            IEnumerable<BaseNodeType> nodes = start.Preorder();
            if (mode == TraversalMode.LEAF_ONLY)
            {
                nodes = nodes.Where(node => node.GetNodeChildren().Length == 0);
            }
            else if (mode == TraversalMode.ResolveReferencesToOriginal)
            {
                nodes = nodes.Select(node => node is AliasType ? ((AliasType)node).ResolveAliasReference : node)
                    .Where(node => node != null);
            }
            m_nodes = nodes.Where(filter.Matches).GetEnumerator();
        }

        public bool Next()
        {
            return m_nodes.MoveNext();
        }

        public BaseNodeType Current()
        {
            return m_nodes.Current;
        }

        public void Dispose()
        {
            m_nodes.Dispose();
        }
    }
}
