// Stand-in for VeriStand's assembly NationalInstruments.VeriStand.SystemStorage.Utilities: node
// look-ups, node paths and the cache of nodes by compiler ID. Written from what src/ calls; not
// VeriStand's code.
using System.Collections.Generic;

namespace NationalInstruments.VeriStand.SystemStorage.Utilities
{
    public static class NodeLookup
    {
        /// <summary>The nearest target at or above the node, or null.</summary>
        public static BaseNodeType GetOwningTarget(BaseNodeType node)
        {
            while (node != null && !(node is TargetType))
            {
                node = node.Parent;
            }
            return node;
        }

        /// <summary>A channel as it is, an alias's referenced channel, else null.</summary>
        public static ChannelType ResolveToAChannel(BaseNodeType node)
        {
            return node is AliasType ? ((AliasType)node).ResolveAliasReference : node as ChannelType;
        }

        public static bool IsNodeUnderSameTarget(BaseNodeType first, BaseNodeType second)
        {
            return GetOwningTarget(first) == GetOwningTarget(second);
        }
    }

    public static class StringArrayToNodePathUtils
    {
        public static string[] NodePathToStringArray(string nodePath)
        {
            return nodePath.Split('/');
        }

        public static string PathArrayToString(string[] names)
        {
            return string.Join("/", names);
        }
    }

    /// <summary>The nodes of the loaded system definition by their compiler ID.</summary>
    public static class IDCache
    {
        private static readonly Dictionary<ulong, BaseNodeType> s_nodes = new Dictionary<ulong, BaseNodeType>();

        public static void AddNodeToCache(ulong id, BaseNodeType node)
        {
            lock (s_nodes)
            {
                s_nodes[id] = node;
            }
        }

        public static bool GetNodeFromCache(ulong id, out BaseNodeType node)
        {
            lock (s_nodes)
            {
                return s_nodes.TryGetValue(id, out node);
            }
        }
    }
}
