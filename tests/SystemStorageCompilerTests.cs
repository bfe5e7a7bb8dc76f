/*
 * Each test builds a small system definition of targets, sections and channels through the
 * statically imported helpers, then calls Compile. It then reads back the runtime properties that
 * compilation writes onto nodes (indexes, offsets, sizes, export flags), or asks sd.Compiler for
 * mappings, initial data arrays, data-sharing lists and parameter data. Every compiler query here
 * runs after a successful Compile. In these tests each target's three system channels fill offsets
 * 0 to 2, so user data starts at offset 3 and the expected numbers count on from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.VeriStand.SystemStorage;
using Xunit;
using static NationalInstruments.VeriStand.Compiler.Tests.Definition;

namespace NationalInstruments.VeriStand.Compiler.Tests
{
    public class SystemStorageCompilerTests
    {
        [Fact]
        public void CompileStorage_GivesTargetIndexesOffsetsSizesAndImportOffsets()
        {
            Definition sd = new Definition();
            TargetType first = sd.AddTarget("A");
            TargetType second = sd.AddTarget("B");
            // Source holds two values on the first target. Reader on the second target takes
            // Source as its data source, so the second target has to import those values across
            // targets.
            ChannelType source = Channel(Section(first, "User"), "Source", 2, 1);
            Channel(Section(second, "User"), "Reader", 2, 1).SetDataSourceValue("DataSource", source);

            Assert.False(sd.Compile().IsError);

            // Enabled targets are numbered in the order they were added.
            Assert.Equal(new[] { 0, 1 }, new[] { I32(first, "_rt.Target.Index"), I32(second, "_rt.Target.Index") });
            // The system channels come first on a target, in the helper's Order.
            Assert.Equal(new[] { 0, 1, 2 }, Order.Select(name => I32(Node(first, "System Channels", name))));
            Assert.Equal(3, I32(source));
            // Each target holds three system values plus its own two-element channel, so 3 + 2 = 5
            // on both targets.
            Assert.Equal(new[] { 5, 5 }, new[] { I32(first, "_rt.Target.Data.Size"), I32(second, "_rt.Target.Data.Size") });
            // Only the second target imports, and its import region is sized by Source's two
            // elements.
            Assert.Equal(2, I32(second, "_rt.Target.DataImport.Size"));
            int[] importOffsets;
            // The import offset array has one entry per target: -1 for the first target, which
            // owns Source, and 5 for the second, just past its five local values.
            source.GetI32ArrayProperty("_rt.DataImport.Offset", out importOffsets);
            Assert.Equal(new[] { -1, 5 }, importOffsets);
        }

        [Fact]
        public void CompileStorage_DisabledTargetGetsMinusOneAndOthersCountOn()
        {
            Definition sd = new Definition();
            TargetType disabled = sd.AddTarget("A");
            // A disabled target gets -1 instead of an index, so numbering starts at 0 with the
            // next enabled target.
            disabled.SetBooleanProperty("Disable Target", true);
            TargetType enabled = sd.AddTarget("B");

            Assert.False(sd.Compile().IsError);

            Assert.Equal(-1, I32(disabled, "_rt.Target.Index"));
            Assert.Equal(0, I32(enabled, "_rt.Target.Index"));
        }

        [Fact]
        public void CompileStorage_CountsFaultVoltAndReadWriteScaleOffsetsApart()
        {
            Definition sd = new Definition();
            TargetType target = sd.AddTarget("A");
            SectionType io = Section(target, "IO");
            ChannelType both = Channel(io, "Both", 2, 1);
            both.IsFaultable = both.IsScalable = true;
            // Read is scalable but read-only; Write is faultable and scalable like Both, but holds
            // only one value.
            ChannelType read = Channel(io, "Read");
            read.IsScalable = true;
            read.IsWritable = false;
            ChannelType write = Channel(io, "Write");
            write.IsScalable = write.IsFaultable = true;

            Assert.False(sd.Compile().IsError);

            // Data offsets run on from 3: Both takes 3 and 4, Read 5 and Write 6.
            Assert.Equal(new[] { 3, 5, 6 }, new[] { I32(both), I32(read), I32(write) });
            // Fault offsets count only faultable channels: Both takes 0 and 1, and Write 2.
            Assert.Equal(new[] { 0, 2 }, new[] { I32(both, "_rt.Fault.Offset"), I32(write, "_rt.Fault.Offset") });
            // Volt offsets count every scalable channel in turn: Both 0 and 1, Read 2, Write 3.
            Assert.Equal(new[] { 0, 2, 3 }, new[] { both, read, write }.Select(c => I32(c, "_rt.Volt.Offset")));
            // Scale indexes are numbered apart for read-only and writable channels. Read is first
            // of its kind at 0, while Both and Write take 0 and 1.
            Assert.Equal(new[] { 0, 0, 1 }, new[] { both, read, write }.Select(c => I32(c, "_rt.Volt.Scale.Idx")));
            // A channel that is not faultable gets no fault offset property at all.
            Assert.False(read.HasNodeProperty("_rt.Fault.Offset", out _));
            // Fault size is 2 + 1 = 3 (Both and Write), and volt size is 2 + 1 + 1 = 4.
            Assert.Equal(new[] { 3, 4 }, new[] { I32(target, "_rt.Target.Fault.Size"), I32(target, "_rt.Target.Volt.Size") });
        }

        [Fact]
        public void CompileStorage_RefusesCompileOrderOfOtherLength()
        {
            Definition sd = new Definition();
            sd.AddTarget("A");

            // A compile order of two names against the three system channels is rejected with an
            // exception, not with a returned Error.
            Assert.Throws<ArgumentException>(() => sd.Compile("Max Streamed Channels", "Delta T"));
        }

        [Fact]
        public void CompileStorage_SortsModelPortsByIndexThenVectorColumnThenRow()
        {
            Definition sd = new Definition();
            TargetType target = sd.AddTarget("A");
            SectionType inports = Section(Model(target, "M"), "Inports", InportsGuid);
            // Only "b" gets port Index 1; the four "v" entries share Index 0 and are added in
            // scrambled order.
            string[] names = { "b", "v(1,1)", "v(0,1)", "v(1,0)", "v(0,0)" };
            foreach (string name in names)
            {
                Channel(inports, name).SetI32Property("Index", name == "b" ? 1 : 0);
            }

            Assert.False(sd.Compile().IsError);

            // Port Index comes first, then the second number in the parentheses, then the first:
            // v(0,0)=3, v(1,0)=4, v(0,1)=5, v(1,1)=6, and b, with Index 1, is last at 7.
            Assert.Equal(new[] { 7, 6, 5, 4, 3 }, names.Select(name => I32(Node(inports, name))));
        }

        [Fact]
        public void CompileStorage_GroupsScxiChassisChannelsByType()
        {
            Definition sd = new Definition();
            // The chassis section's type GUID is what makes the compiler group the channels of its
            // modules by TypeGUID.
            SectionType chassis = Section(sd.AddTarget("A"), "Chassis", "77550660-1485-13A6-566B70FDAD16361F");
            SectionType module = Section(chassis, "Module");
            ChannelType[] channels = { Channel(module, "x1"), Channel(module, "y1"), Channel(module, "x2") };
            channels[0].TypeGUID = channels[2].TypeGUID = "x";
            channels[1].TypeGUID = "y";

            Assert.False(sd.Compile().IsError);

            // x1 and x2 share type "x" and take 3 and 4, so y1 is pushed to 5 even though it was
            // added second.
            Assert.Equal(new[] { 3, 5, 4 }, channels.Select(channel => I32(channel)));
        }

        [Fact]
        public void CompileStorage_CountsVoltageAndDoubleWaveformsApart()
        {
            Definition sd = new Definition();
            TargetType target = sd.AddTarget("A");
            SectionType waves = Section(target, "Waveforms");
            WaveformTypeDataType[] types = { WaveformTypeDataType.Voltage, WaveformTypeDataType.Double, WaveformTypeDataType.Voltage };
            // Each waveform is named "w"; only DataType tells them apart.
            WaveformType[] waveforms = types.Select(type => waves.AddChild(new WaveformType { Name = "w", DataType = type })).ToArray();

            Assert.False(sd.Compile().IsError);

            // Voltage and double waveforms have separate offset counters: the two voltage ones
            // take 0 and 1, and the double one starts again at 0.
            Assert.Equal(new[] { 0, 0, 1 }, waveforms.Select(waveform => I32(waveform, "_rt.Wave.Offset")));
            // The sizes count waveforms of each kind: two voltage, one double.
            Assert.Equal(new[] { 2, 1 }, new[] { I32(target, "_rt.Target.WFM.CDB.Size"), I32(target, "_rt.Target.WFM.DBL.Size") });
        }

        [Fact]
        public void CompileStorage_ExportsMappedAndConnectedChannels()
        {
            Definition sd = new Definition();
            TargetType first = sd.AddTarget("A");
            TargetType second = sd.AddTarget("B");
            SectionType user = Section(first, "User");
            ChannelType mapped = Channel(user, "Mapped", 2, 1);
            ChannelType connected = Channel(user, "Connected");
            ChannelType local = Channel(user, "Local");
            SectionType reader = Section(second, "Reader");
            // Mapped is exported because a channel on another target reads it as a data source.
            Channel(reader, "In", 2, 1).SetDataSourceValue("DataSource", mapped);
            // Connected is exported only through a dependent-node property on the reading section,
            // not through a data source.
            reader.SetDependentNodeValue("Trigger", connected);

            Assert.False(sd.Compile().IsError);

            bool exported;
            Assert.True(mapped.GetBooleanProperty("_rt.IsExported", out exported) && exported);
            Assert.True(connected.GetBooleanProperty("_rt.IsExported", out exported) && exported);
            // A channel no other target uses gets no export flag.
            Assert.False(local.HasNodeProperty("_rt.IsExported", out _));
            // The export region holds Mapped's two values plus Connected's one; the second target
            // imports the same three.
            Assert.Equal(3, I32(first, "_rt.Target.DataExport.Size"));
            Assert.Equal(3, I32(second, "_rt.Target.DataImport.Size"));
        }

        [Fact]
        public void CompileStorage_IndexesAlarmsByGroupNumber()
        {
            Definition sd = new Definition();
            BaseNodeType alarms = Node(sd.AddTarget("A"), "Alarms");
            // Groups are given out of order, with group 5 used twice, to show ordering and
            // counting within a group.
            SectionType[] alarm = new uint[] { 5, 2, 5 }.Select(group =>
            {
                SectionType node = Section(alarms, "Alarm", "03D3B791-1485-13A6-56D2B019287A4256");
                node.SetU32Property("Group Number", group);
                return node;
            }).ToArray();

            Assert.False(sd.Compile().IsError);

            uint index;
            // Group indexes follow sorted group number, so group 2 gets 0 and group 5 gets 1; 99
            // would mark a missing property.
            Assert.Equal(new uint[] { 1, 0, 1 }, alarm.Select(node => node.GetU32Property("_GroupIdx", out index) ? index : 99));
            // Alarm indexes count within each group: the two alarms of group 5 get 0 and 1, and
            // group 2's only alarm gets 0.
            Assert.Equal(new uint[] { 0, 0, 1 }, alarm.Select(node => node.GetU32Property("_AlarmIdx", out index) ? index : 99));
        }

        [Fact]
        public void CompileStorage_UpdatesSystemChannelDefaults()
        {
            Definition sd = new Definition();
            TargetType limited = sd.AddTarget("A");
            limited.SetI32Property("Streamed Channels", 2);
            limited.SetI32Property("Stream Rate", 10);
            limited.SetDoubleProperty("Engine Rate", 100);
            TargetType unlimited = sd.AddTarget("B");
            // This target sets only Streamed Channels, and asks for more than its three system
            // channels.
            unlimited.SetI32Property("Streamed Channels", 100);

            Assert.False(sd.Compile().IsError);

            Func<TargetType, double[]> defaults = target => Order.Select(name => ((ChannelType)Node(target, "System Channels", name)).DefaultValue[0]).ToArray();
            // The third default, 0.01, is the reciprocal of the engine rate 100.
            Assert.Equal(new[] { 2, 10, 0.01 }, defaults(limited));
            // The request of 100 comes back as 3 on a target whose only channels are its three
            // system channels, and the settings left unset give 0.
            Assert.Equal(new[] { 3d, 0, 0 }, defaults(unlimited));
        }

        [Fact]
        public void CompileStorage_MovesAliasDataSourceOntoReferencedChannel()
        {
            Definition sd = new Definition();
            SectionType user = Section(sd.AddTarget("A"), "User");
            ChannelType channel = Channel(user, "Channel");
            ChannelType source = Channel(user, "Source");
            // The Aliases section sits under the root, not under a target.
            AliasType alias = Section(sd.Root, "Aliases", AliasesGuid).AddChild(new AliasType { Name = "Alias" });
            alias.SetDependentNodeValue("Referenced Channel", channel);
            alias.SetDataSourceValue("DataSource", source);

            Assert.False(sd.Compile().IsError);

            BaseNodeType moved;
            Assert.True(channel.GetDataSourceNodeValue("DataSource", out moved));
            Assert.Same(source, moved);
            // After compiling, the alias's data source is moved onto the referenced channel and no
            // longer exists on the alias.
            Assert.False(alias.HasNodeProperty("DataSource", out _));
        }

        [Theory]
        [InlineData("unmapped alias", ErrorCode.CompilerUnMappedAlias)]
        [InlineData("alias size", ErrorCode.AliasAndChannelSizeMismatch)]
        [InlineData("read-only alias", ErrorCode.CompilerAliasNodeMustBeWritable)]
        [InlineData("already mapped", ErrorCode.ChannelAlreadyAliasedError)]
        [InlineData("mapping length", ErrorCode.ChannelsDoNotHaveSameLength)]
        public void CompileStorage_ReturnsErrorForBadMapping(string fault, ErrorCode expected)
        {
            Definition sd = new Definition();
            SectionType user = Section(sd.AddTarget("A"), "User");
            ChannelType channel = Channel(user, "Channel");
            ChannelType source = Channel(user, "Source");
            ChannelType vector = Channel(user, "Vector", 2, 1);
            SectionType aliases = Section(sd.Root, "Aliases", AliasesGuid);
            AliasType alias = aliases.AddChild(new AliasType { Name = "MyAlias" });
            // Each case sets up exactly one fault on an otherwise valid alias setup.
            if (fault == "unmapped alias")
            {
                aliases.SetBooleanProperty("DoNotAllowUnmappedAliases", true);
            }
            else if (fault == "mapping length")
            {
                // A one-value channel fed by a two-element vector gives the length mismatch
                // without any alias being involved.
                channel.SetDataSourceValue("DataSource", vector);
            }
            else
            {
                alias.SetDependentNodeValue("Referenced Channel", channel);
                alias.SetDataSourceValue("DataSource", fault == "alias size" ? vector : source);
                // Only the read-only case clears writability on the channel the alias points at.
                channel.IsWritable = fault != "read-only alias";
                if (fault == "already mapped")
                {
                    // The channel already has its own data source, so the alias's mapping collides
                    // with it.
                    channel.SetDataSourceValue("DataSource", source);
                }
            }

            Error error = sd.Compile();

            Assert.Equal(expected, error.Code);
            // The message names the node at fault: the channel for the length mismatch, and the
            // alias in every other case.
            Assert.Contains(fault == "mapping length" ? "Channel" : "MyAlias", error.Message);
        }

        [Fact]
        public void GetSystemMappingsForTarget_PairsSameAndCrossTargetElements()
        {
            Definition sd = new Definition();
            TargetType first = sd.AddTarget("A");
            TargetType second = sd.AddTarget("B");
            SectionType user = Section(first, "User");
            ChannelType vector = Channel(user, "Vector", 2, 1);
            // Copy reads Vector on the same target, which gives a same-target pair of element
            // mappings.
            Channel(user, "Copy", 2, 1).SetDataSourceValue("DataSource", vector);
            ChannelType exported = Channel(user, "Exported");
            // Exported sits at offset 7 on the first target and is read by In on the second.
            Channel(Section(second, "User"), "In").SetDataSourceValue("DataSource", exported);
            Assert.False(sd.Compile().IsError);

            int[] sources, destinations;
            Assert.False(sd.Compiler.GetSystemMappingsForTarget(first, out sources, out destinations).IsError);
            // On the first target Vector's elements 3 and 4 are copied into Copy's elements 5 and
            // 6. Exported has no mapping there, since it is only read elsewhere.
            Assert.Equal(new[] { 3, 4 }, sources);
            Assert.Equal(new[] { 5, 6 }, destinations);
            sd.Compiler.GetSystemMappingsForTarget(second, out sources, out destinations);
            // On the second target the value is copied from the import slot at 4, just past In at
            // 3, into In itself.
            Assert.Equal(new[] { 4 }, sources);
            Assert.Equal(new[] { 3 }, destinations);
        }

        [Fact]
        public void GetTargetInitialDataArrays_FillsDefaultsImportsAndDynamicRoom()
        {
            Definition sd = new Definition();
            TargetType first = sd.AddTarget("A");
            TargetType second = sd.AddTarget("B");
            SectionType user = Section(first, "User");
            ChannelType scaled = Channel(user, "Scaled", 2, 1);
            scaled.IsFaultable = scaled.IsScalable = true;
            scaled.DefaultValue = new double[] { 7, 8 };
            ChannelType exported = Channel(user, "Exported");
            exported.DefaultValue = new double[] { 9 };
            SectionType reader = Section(second, "User");
            Channel(reader, "In").SetDataSourceValue("DataSource", exported);
            Channel(reader, "Own").DefaultValue = new double[] { 4 };
            Assert.False(sd.Compile().IsError);

            double[] eu, volt, fault;
            // The count argument adds that many trailing zeros of room after the target's data.
            Assert.False(sd.Compiler.GetTargetInitialDataArrays(first, 2, out eu, out volt, out fault).IsError);
            // Three system zeros, Scaled's 7 and 8, Exported's 9, then the two zeros of room.
            Assert.Equal(new double[] { 0, 0, 0, 7, 8, 9, 0, 0 }, eu);
            // Only Scaled is scalable and faultable, so the volt and fault arrays hold just its
            // defaults.
            Assert.Equal(new double[] { 7, 8 }, volt);
            Assert.Equal(new double[] { 7, 8 }, fault);
            sd.Compiler.GetTargetInitialDataArrays(second, 1, out eu, out volt, out fault);
            // System zeros, In at 3 with no default, Own's 4, then Exported's default 9 copied
            // into the import slot, then one zero of room.
            Assert.Equal(new double[] { 0, 0, 0, 0, 4, 9, 0 }, eu);
        }

        [Fact]
        public void GetTargetInitialDataArrays_StopsModelsOnRequestAndRefusesWrongDefaultLength()
        {
            Definition sd = new Definition();
            TargetType target = sd.AddTarget("A");
            ChannelType taskState = Channel(Model(target, "M"), "Task State");
            // The type GUID marks this model channel as the one the DoNotStartModels option acts
            // on.
            taskState.TypeGUID = "03D3BABE-1485-13A6-56C34B877844B2C1";
            Assert.False(sd.Compile().IsError);
            // The option is set after Compile and is read when the initial arrays are built.
            sd.Compiler.CompilerOptions.DoNotStartModels = true;

            double[] eu, volt, fault;
            sd.Compiler.GetTargetInitialDataArrays(target, 0, out eu, out volt, out fault);
            // Task State sits at offset 3, and with the option set its initial value becomes 1.
            Assert.Equal(1, eu[3]);

            ((ChannelType)Node(target, "System Channels", "Delta T")).DefaultValue = new double[] { 1, 2 };
            // A system channel given two defaults where it holds one value fails with a length
            // mismatch instead of building the arrays.
            Assert.Equal(ErrorCode.ArrayLengthDoNotMatch, sd.Compiler.GetTargetInitialDataArrays(target, 0, out eu, out volt, out fault).Code);
        }

        [Fact]
        public void DataSharingChannels_ListExportsAndImportsPerTarget()
        {
            Definition sd = new Definition();
            TargetType first = sd.AddTarget("A");
            TargetType second = sd.AddTarget("B");
            SectionType user = Section(first, "User");
            ChannelType exported = Channel(user, "Exported");
            ChannelType other = Channel(user, "Other");
            SectionType reader = Section(second, "User");
            Channel(reader, "In").SetDataSourceValue("DataSource", exported);
            Assert.False(sd.Compile().IsError);

            // Other belongs to the first target and is used from the second, so it is added to the
            // first target's export list.
            sd.Compiler.AddChanToTargetExportListIfNecessary(reader, other);
            // A section is not a channel and is ignored.
            sd.Compiler.AddChanToTargetExportListIfNecessary(reader, user);
            // A channel used from within its own target is not exported.
            sd.Compiler.AddChanToTargetExportListIfNecessary(Node(first, "System Channels"), Node(first, "System Channels", "Delta T"));
            // A channel that belongs to no target is ignored.
            sd.Compiler.AddChanToTargetExportListIfNecessary(reader, new ChannelType { Name = "No Target" });

            ChannelType[] exports;
            TargetChannelsCollection[] imports;
            Assert.False(sd.Compiler.GetTargetDataSharingChannels(first, out exports, out imports).IsError);
            // Exports keep the order they were added: Exported from Compile, then Other.
            Assert.Equal(new[] { exported, other }, exports);
            Assert.Empty(imports);
            sd.Compiler.GetTargetDataSharingChannels(second, out exports, out imports);
            Assert.Empty(exports);
            Assert.Same(first, Assert.Single(imports).Target);
            // The import list holds only what Compile recorded; adding Other to the export list
            // did not add it to the second target's imports.
            Assert.Equal(new[] { exported }, imports[0].Channels);
        }

        [Fact]
        public void GetTargetParameterData_GroupsParametersByExpressionAndRefusesUnknownTargetOrDimension()
        {
            Definition sd = new Definition();
            TargetType target = sd.AddTarget("A");
            Func<string, string, int, ChannelType> parameter = (model, expression, index) =>
            {
                // The Parameters section is created the first time a model gets a parameter, when
                // the lookup finds nothing.
                ChannelType channel = Channel(Node(target, "Models", model, "Parameters") ?? Section(Node(target, "Models", model), "Parameters"), expression);
                channel.TypeGUID = "03D3B9A5-1485-13A6-56C6D6209A7E7998";
                channel.SetStringProperty("Expression", expression);
                channel.SetI32Property("Parameter Index", index);
                return channel;
            };
            Model(target, "M0");
            Model(target, "M1");
            parameter("M0", "gain", 2);
            parameter("M1", "gain", 5);
            parameter("M1", "Other/k", 1);
            Assert.False(sd.Compile().IsError);

            Dictionary<string, ParameterData> data;
            Assert.False(sd.Compiler.GetTargetParameterData("A", out data).IsError);
            // Parameters with the same expression are grouped under one key across models.
            // "Other/k" on M1 is keyed as "M1/k".
            Assert.Equal(new[] { "gain", "M1/k" }, data.Keys);
            Assert.Equal(new[] { 2, 5 }, data["gain"].param_indices);
            Assert.Equal(new[] { 0, 1 }, data["gain"].model_indices);
            // The two gain parameters sit at data offsets 3 and 4 in the order they were added.
            Assert.Equal(new[] { 3, 4 }, data["gain"].data_offsets);
            Assert.Equal(new[] { 1 }, data["M1/k"].model_indices);
            // Adding more data that conflicts with an existing entry returns an error, and the
            // error depends on the name given.
            Assert.Equal(ErrorCode.InValidWorkspaceVarRef, data["gain"].AddParamData("gain", 2, 1, 1, 6, 1).Code);
            Assert.Equal(ErrorCode.InvalidWorkspaceVarAssignment, data["gain"].AddParamData("k", 1, 1, 1, 6, 1).Code);
            // An unknown target name returns an error rather than an empty dictionary.
            Assert.Equal(ErrorCode.wirebufIndexInvalid, sd.Compiler.GetTargetParameterData("Z", out data).Code);
        }
    }
}
