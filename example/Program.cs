// The library's example. It does the host's part (VeriStand's) with the stand-in in stubs/: builds a
// small system definition of two targets, compiles it and prints, for each target, its channels' data
// offsets, its system mappings and its initial EU array.
using System;
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.Compiler;
using NationalInstruments.VeriStand.SystemStorage;

namespace Example
{
    /// <summary>
    /// Builds a node tree with a root, a targets section and two identically shaped targets, then
    /// links the second target's inport to the first target's outport. It compiles the whole root
    /// once and, on success, queries the same compiler object per target for mappings and initial
    /// data. Compilation must therefore finish before any per-target query is made. Main returns 1
    /// when the compile reports an error and 0 otherwise.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// One array sets both the order in which each target's system channels are created and the
        /// order passed to CompileStorage, so the two always agree.
        /// </summary>
        private static readonly string[] SystemChannelsOrder = { "Max Streamed Channels", "Command Rate", "Delta T" };

        private static SectionType AddSection(BaseNodeType parent, string name, string typeGUID)
        {
            return parent.AddChild(new SectionType { Name = name, TypeGUID = typeGUID });
        }

        private static ChannelType AddPort(SectionType ports, string name, double defaultValue)
        {
            // The default value is a one-element array, here 1.5 for In and 2.5 for Out.
            ChannelType port = ports.AddChild(new ChannelType { Name = name, IsWritable = true, DefaultValue = new[] { defaultValue } });
            // Every port gets Index 0; each is the only channel in its own Inports or Outports
            // section.
            port.SetI32Property("Index", 0);
            return port;
        }

        private static TargetType AddTarget(BaseNodeType targets, string name, out ChannelType inport, out ChannelType outport)
        {
            TargetType target = targets.AddChild(new TargetType { Name = name });
            // Both targets get the same streaming and engine-rate settings, so they differ only by
            // name and by the data-source link made in Main.
            target.SetI32Property("Streamed Channels", 100);
            target.SetI32Property("Stream Rate", 10);
            target.SetDoubleProperty("Engine Rate", 1000);

            SectionType systemChannels = AddSection(target, "System Channels", "03D3B753-1485-13A6-56B10ED0820CF410");
            foreach (string channelName in SystemChannelsOrder)
            {
                systemChannels.AddChild(new ChannelType { Name = channelName });
            }

            SectionType models = AddSection(target, "Models", "03D3B976-1485-13A6-5604255F981010CE");
            // The model section takes the target's name, for example "Controller1 Model".
            SectionType model = AddSection(models, name + " Model", "03D3B9C4-1485-13A6-561FC9BB21813875");
            inport = AddPort(AddSection(model, "Inports", "03D3B9E3-1485-13A6-56035B19B2245EB3"), "In", 1.5);
            outport = AddPort(AddSection(model, "Outports", "03D3B9F3-1485-13A6-5698C14838D6AA3C"), "Out", 2.5);

            AddSection(target, "Alarms", "03D3B782-1485-13A6-56F58B35B6CBA484");
            return target;
        }

        public static int Main()
        {
            RootType root = new RootType { Name = "System Definition" };
            TargetSectionsType targets = root.AddChild(new TargetSectionsType { Name = "Targets", TypeGUID = "eb379619-68d7-4d81-be90-c0bc511cdc10" });
            ChannelType inport, outport, secondInport, secondOutport;
            AddTarget(targets, "Controller1", out inport, out outport);
            AddTarget(targets, "Controller2", out secondInport, out secondOutport);
            // The second target's model reads the first target's model output.
            secondInport.SetDataSourceValue("DataSource", outport);

            SystemStorageCompiler compiler = new SystemStorageCompiler(root);
            // The returned Error is checked before any compiled data is read.
            Error error = compiler.CompileStorage(SystemChannelsOrder);
            if (error.IsError)
            {
                Console.WriteLine("Compile failed: " + error.Code + " " + error.Message);
                return 1;
            }

            // The cast to TargetType holds because AddTarget adds every child of this section.
            foreach (TargetType target in targets.GetNodeChildren())
            {
                Console.WriteLine("Target " + target.Name);
                // Depth-first preorder with a channel filter yields each target's channels in
                // insertion order: the three system channels, then In, then Out.
                using (TraverseNodes channels = new TraverseNodes(TraversalMode.DepthFirstPreorder, target, new TravNdMatchNodeTypeFilter(NodeType.Channel)))
                {
                    while (channels.Next())
                    {
                        int offset;
                        // The offset is read from the channel's properties after compilation.
                        channels.Current().GetI32Property("_rt.Data.Offset", out offset);
                        Console.WriteLine("  data offset " + offset + ": " + channels.Current().NodePath);
                    }
                }

                int[] sources, destinations;
                compiler.GetSystemMappingsForTarget(target, out sources, out destinations);
                // Sources and destinations are parallel arrays; entry i of each forms one mapping.
                for (int i = 0; i < sources.Length; i++)
                {
                    Console.WriteLine("  mapping " + sources[i] + " -> " + destinations[i]);
                }

                double[] euArray, voltArray, faultArray;
                // Only the EU array of the three returned arrays is printed.
                compiler.GetTargetInitialDataArrays(target, 0, out euArray, out voltArray, out faultArray);
                Console.WriteLine("  initial EU array [" + string.Join(", ", euArray) + "]");
            }
            return 0;
        }
    }
}
