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
            ChannelType source = Channel(Section(first, "User"), "Source", 2, 1);
            Channel(Section(second, "User"), "Reader", 2, 1).SetDataSourceValue("DataSource", source);

            Assert.False(sd.Compile().IsError);

            Assert.Equal(new[] { 0, 1 }, new[] { I32(first, "_rt.Target.Index"), I32(second, "_rt.Target.Index") });
            Assert.Equal(new[] { 0, 1, 2 }, Order.Select(name => I32(Node(first, "System Channels", name))));
            Assert.Equal(3, I32(source));
            Assert.Equal(new[] { 5, 5 }, new[] { I32(first, "_rt.Target.Data.Size"), I32(second, "_rt.Target.Data.Size") });
            Assert.Equal(2, I32(second, "_rt.Target.DataImport.Size"));
            int[] importOffsets;
            source.GetI32ArrayProperty("_rt.DataImport.Offset", out importOffsets);
            Assert.Equal(new[] { -1, 5 }, importOffsets);
        }
    }
}
