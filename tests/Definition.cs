// Test helper: builds small system definitions with the stand-in in stubs/, as the host does, and
// compiles them through SystemStorageCompiler.
using System.Linq;
using NationalInstruments.VeriStand.SystemStorage;
using Xunit;

namespace NationalInstruments.VeriStand.Compiler.Tests
{
    /// <summary>
    /// Holds a root named SD with one Targets section, to which AddTarget adds targets. Compile
    /// runs the whole tree through a new compiler. Section, Channel, Model, Node and I32 are static
    /// and work on any node.
    /// </summary>
    internal class Definition
    {
        internal const string SystemChannelsGuid = "03D3B753-1485-13A6-56B10ED0820CF410";
        internal const string ModelsGuid = "03D3B976-1485-13A6-5604255F981010CE";
        internal const string ModelGuid = "03D3B9C4-1485-13A6-561FC9BB21813875";
        internal const string InportsGuid = "03D3B9E3-1485-13A6-56035B19B2245EB3";
        internal const string OutportsGuid = "03D3B9F3-1485-13A6-5698C14838D6AA3C";
        internal const string AlarmsGuid = "03D3B782-1485-13A6-56F58B35B6CBA484";
        internal const string AliasesGuid = "e11f4519-09e6-4fb0-99df-2967c4313d67";
        /// <summary>
        /// Compile passes this order when it is called with no names.
        /// </summary>
        internal static readonly string[] Order = { "Max Streamed Channels", "Command Rate", "Delta T" };

        internal Definition()
        {
            Root = new RootType { Name = "SD" };
            Targets = Root.AddChild(new TargetSectionsType { Name = "Targets", TypeGUID = "eb379619-68d7-4d81-be90-c0bc511cdc10" });
        }

        internal RootType Root { get; }

        internal TargetSectionsType Targets { get; }

        /// <summary>
        /// Null until the first Compile; each later call replaces it, so it holds only the latest
        /// compiler.
        /// </summary>
        internal SystemStorageCompiler Compiler { get; private set; }

        /// <summary>A target with the sections that every target holds; its system channels stand in reverse of Order.</summary>
        internal TargetType AddTarget(string name)
        {
            TargetType target = Targets.AddChild(new TargetType { Name = name });
            SectionType systemChannels = Section(target, "System Channels", SystemChannelsGuid);
            foreach (string channelName in Order.Reverse())
            {
                Channel(systemChannels, channelName);
            }
            Section(target, "Models", ModelsGuid);
            Section(target, "Alarms", AlarmsGuid);
            return target;
        }

        internal static SectionType Section(BaseNodeType parent, string name, string typeGUID = "")
        {
            return parent.AddChild(new SectionType { Name = name, TypeGUID = typeGUID });
        }

        /// <summary>
        /// Every channel made here is writable; IsFaultable and IsScalable stay false until a test
        /// sets them.
        /// </summary>
        internal static ChannelType Channel(BaseNodeType parent, string name, int rows = 1, int cols = 1)
        {
            return parent.AddChild(new ChannelType { Name = name, RowDim = rows, ColDim = cols, IsWritable = true });
        }

        internal static SectionType Model(TargetType target, string name)
        {
            // Needs a target made by AddTarget. Without a Models section, Node returns null and
            // Section then throws on the null parent.
            return Section(Node(target, "Models"), name, ModelGuid);
        }

        internal static BaseNodeType Node(BaseNodeType parent, params string[] path)
        {
            BaseNodeType node;
            // The bool from FindNode is ignored, so a missing path comes back as null.
            parent.FindNode(path, out node);
            return node;
        }

        internal Error Compile(params string[] order)
        {
            Compiler = new SystemStorageCompiler(Root);
            // Any names passed replace Order entirely; passing none means Order.
            return Compiler.CompileStorage(order.Length == 0 ? Order : order);
        }

        internal static int I32(BaseNodeType node, string property = "_rt.Data.Offset")
        {
            int value;
            // Fails the test, with the property name as its message, when the property is missing
            // or not stored as an int. A value set with SetU32Property does not count.
            Assert.True(node.GetI32Property(property, out value), property);
            return value;
        }
    }
}
