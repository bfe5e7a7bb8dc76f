/*
 * Tests ModelCompilerUtility on compiled definitions. It covers laying out a model's table over
 * its port, signal and execution groups, and mapping one model's outport to another model's
 * inport. It also covers listing faultable channels and reporting signals, imported parameters and
 * ports. Port makes channels carrying the Index and Model Path properties. CompileTable lays out
 * one model from a table index that successive calls keep advancing.
 */
using NationalInstruments.VeriStand.SystemStorage;
using Xunit;
using static NationalInstruments.VeriStand.Compiler.Tests.Definition;

namespace NationalInstruments.VeriStand.Compiler.Tests
{
    public class ModelCompilerUtilityTests
    {
        private const string ProbesGuid = "03D3BA31-1485-13A6-567CA69E9D2E71D5";

        /// <summary>
        /// Model Path is M/ plus the name, which is the path the info tests expect back.
        /// </summary>
        private static ChannelType Port(SectionType ports, string name, int index, int rows = 1, int cols = 1)
        {
            ChannelType port = Channel(ports, name, rows, cols);
            port.SetI32Property("Index", index);
            port.SetStringProperty("Model Path", "M/" + name);
            return port;
        }

        /// <summary>Compiles the model's table from tableIndex on; returns the twelve outputs in their order.</summary>
        private static int[] CompileTable(BaseNodeType model, ref int tableIndex)
        {
            // Twelve out slots, filled as four groups of length, data index and buffer index in
            // the order the first test asserts.
            int[] o = new int[12];
            Assert.False(ModelCompilerUtility.CompileModelTableIndices(model, ref tableIndex,
                out o[0], out o[1], out o[2], out o[3], out o[4], out o[5], out o[6], out o[7], out o[8], out o[9], out o[10], out o[11]).IsError);
            return o;
        }

        [Fact]
        public void CompileModelTableIndices_LaysOutPortsSignalsAndExecutionVariables()
        {
            Definition sd = new Definition();
            SectionType model = Model(sd.AddTarget("A"), "M");
            SectionType inports = Section(model, "Inports", InportsGuid);
            Port(inports, "b", 1);
            Port(inports, "a", 0, 2, 1);
            Port(Section(model, "Outports", OutportsGuid), "o", 0);
            Channel(Section(model, "Signals", ProbesGuid), "s");
            Channel(Section(model, "Execution", "03D3BA9F-1485-13A6-56E3D5196780015F"), "e", 1, 2);
            Assert.False(sd.Compile().IsError);

            // Starting at 10 rather than 0 shows that the buffer indices continue from the index
            // passed in.
            int tableIndex = 10;
            int[] o = CompileTable(model, ref tableIndex);

            // execution variables, signals, outports, inports: length, data index, buffer index
            Assert.Equal(new[] { 2, 8, 17, 3, 7, 14, 1, 6, 13, 3, 3, 10 }, o);
            // Buffer indices chain on from 10: inports take 3 slots (10 to 12), outports 1 (13),
            // signals 3 (14 to 16) and execution 2 (17 and 18). That leaves 19 for the next model.
            // The data indices 3, 6, 7 and 8 run in the same group order after the three system
            // channels.
            Assert.Equal(19, tableIndex);
            // Inports are placed by Index, not by child order. a has Index 0 and two elements and
            // takes 10 and 11, so b, added first but with Index 1, lands at 12.
            Assert.Equal(12, I32(Node(inports, "b"), "_rt.Mdl.Table.Offset"));
        }

        [Fact]
        public void CompileInternalModelMaps_MapsOutportOfOneModelToInportOfAnother()
        {
            Definition sd = new Definition();
            TargetType target = sd.AddTarget("A");
            SectionType source = Model(target, "Source");
            SectionType reader = Model(target, "Reader");
            reader.SetI32Property("Group", 1);
            SectionType outports = Section(source, "Outports", OutportsGuid);
            Port(outports, "pad", 0);
            ChannelType output = Port(outports, "out", 1, 2, 1);
            output.TypeGUID = "03D3B995-1485-13A6-56ABA0860ADF91DF";
            SectionType inports = Section(reader, "Inports", InportsGuid);
            Port(inports, "first", 0);
            // This data source from in to out is the only link between the two models, so one map
            // entry is expected.
            Port(inports, "in", 1, 2, 1).SetDataSourceValue("DataSource", output);
            Assert.False(sd.Compile().IsError);
            int tableIndex = 0;
            // Both tables come from one running index, source first, so the reader's slots follow
            // the source's.
            CompileTable(source, ref tableIndex);
            CompileTable(reader, ref tableIndex);

            int[] lengths, sources, targets;
            Assert.False(ModelCompilerUtility.CompileInternalModelMaps(reader, out lengths, out sources, out targets).IsError);

            // One entry of length 2, matching out's two elements. 1 is out's slot in the source
            // table, after pad at 0, and 6 is the slot expected for in on the reader's side.
            Assert.Equal(new[] { 2 }, lengths);
            Assert.Equal(new[] { 1 }, sources);
            Assert.Equal(new[] { 6 }, targets);
        }

        [Fact]
        public void GetFaultMapInfo_ListsFaultableChannels()
        {
            Definition sd = new Definition();
            TargetType target = sd.AddTarget("A");
            SectionType io = Section(target, "IO");
            // plain keeps IsFaultable false and is left out of the map.
            Channel(io, "plain");
            Channel(io, "vector", 2, 1).IsFaultable = true;
            Channel(io, "scalar").IsFaultable = true;
            Assert.False(sd.Compile().IsError);

            int[] faultIndices, lengths, dataIndices;
            Assert.False(ModelCompilerUtility.GetFaultMapInfo(target, out faultIndices, out lengths, out dataIndices).IsError);

            // Fault indices count elements over faultable channels only: vector takes 0 and 1, so
            // scalar starts at 2. Data index 4 comes after the system channels and plain at 3; 6
            // comes after vector's two elements at 4 and 5.
            Assert.Equal(new[] { 0, 2 }, faultIndices);
            Assert.Equal(new[] { 2, 1 }, lengths);
            Assert.Equal(new[] { 4, 6 }, dataIndices);
        }

        [Fact]
        public void ModelInformation_ReportsSignalsImportedParametersAndPorts()
        {
            Definition sd = new Definition();
            SectionType model = Model(sd.AddTarget("A"), "M");
            SectionType signals = Section(model, "Signals", ProbesGuid);
            // Signal Index is reported as given, apart from Index, which Port sets to 0 for both
            // signals.
            Port(signals, "s1", 0).SetI32Property("Signal Index", 4);
            Port(signals, "s2", 0, 1, 3).SetI32Property("Signal Index", 9);
            Port(Section(model, "Imported", "03D3BB0C-1485-13A6-56E10CEFF755E7D3"), "p", 0, 2, 2).SetI32Property("Parameter Index", 7);
            SectionType ports = Section(model, "Ports");
            Port(ports, "x", 0);
            Port(ports, "y", 1, 2, 1);
            Port(ports, "z", 1, 1, 3);
            Assert.False(sd.Compile().IsError);

            string[] paths;
            int[] indices, rows, cols, dataIndices;
            ModelCompilerUtility.GetProbedSignalInfo(model, out paths, out indices, out rows, out cols);
            Assert.Equal(new[] { "M/s1", "M/s2" }, paths);
            Assert.Equal(new[] { 4, 9 }, indices);
            Assert.Equal(new[] { 1, 1 }, rows);
            // Rows and columns come from each channel's dimensions, 1 by 1 and 1 by 3.
            Assert.Equal(new[] { 1, 3 }, cols);

            ModelCompilerUtility.GetImportedParameterInfo(model, out paths, out indices, out rows, out cols, out dataIndices);
            Assert.Equal(new[] { "M/p" }, paths);
            Assert.Equal(new[] { 7 }, indices);
            Assert.Equal(new[] { 2 }, rows);
            // The data index 7 is the three system channels plus s1's one element and s2's three.
            // It equals the Parameter Index 7 only because of these sizes.
            Assert.Equal(new[] { 7 }, dataIndices);

            ModelCompilerUtility.GetPortInfo(ports, out paths, out indices, out rows, out cols);
            Assert.Equal(new[] { "M/x", "M/y" }, paths);
            Assert.Equal(new[] { 0, 1 }, indices);
            // y and z share Index 1 and come back as one entry under y's path. That entry has rows
            // -1 and 5 columns, y's two elements plus z's three.
            Assert.Equal(new[] { 1, -1 }, rows);
            Assert.Equal(new[] { 1, 5 }, cols);
        }
    }
}
