/*
 * Exercises ChannelLookupUtils on definitions built and compiled with Definition. The first test
 * covers data offsets of a channel seen from its own target, from another target that reads it
 * through a data source, and through an alias. The second covers channel data handles fetched by
 * IDCache IDs, with the error code for each refused request. Each test asserts that the compile
 * succeeds before any lookup.
 */
using System;
using NationalInstruments.VeriStand.SystemStorage;
using NationalInstruments.VeriStand.SystemStorage.Utilities;
using Xunit;
using static NationalInstruments.VeriStand.Compiler.Tests.Definition;

namespace NationalInstruments.VeriStand.Compiler.Tests
{
    public class ChannelLookupUtilsTests
    {
        [Fact]
        public void GetChannelDataOffset_FindsOffsetOnSameTargetOtherTargetAndThroughAlias()
        {
            Definition sd = new Definition();
            TargetType first = sd.AddTarget("A");
            TargetType second = sd.AddTarget("B");
            ChannelType exported = Channel(Section(first, "User"), "Exported");
            SectionType reader = Section(second, "User");
            // This data source link from In on target B to Exported on target A is the only tie
            // between the two targets, so the offsets expected from reader rest on it.
            Channel(reader, "In").SetDataSourceValue("DataSource", exported);
            // The alias sits under the root, not under any target.
            AliasType alias = Section(sd.Root, "Aliases", AliasesGuid).AddChild(new AliasType { Name = "Alias" });
            alias.SetDependentNodeValue("Referenced Channel", exported);
            Assert.False(sd.Compile().IsError);

            // 3 is the index just after the three system channels that AddTarget gives every
            // target. From reader the expected 4 is one further on, past B's own channel In.
            Assert.Equal(3, ChannelLookupUtils.GetChannelDataOffset(first, exported));
            Assert.Equal(4, ChannelLookupUtils.GetChannelDataOffset(reader, exported));
            Assert.Equal(4, ChannelLookupUtils.GetChannelDataOffset(reader, alias));
            // Delta T on A is linked to nothing on B and is expected at -1. So is a lookup from
            // the alias, which lies under no target.
            Assert.Equal(-1, ChannelLookupUtils.GetChannelDataOffset(reader, Node(first, "System Channels", "Delta T")));
            Assert.Equal(-1, ChannelLookupUtils.GetChannelDataOffset(alias, exported));
            // A null channel and an alias with no Referenced Channel are both expected to throw
            // rather than return -1.
            Assert.ThrowsAny<Exception>(() => ChannelLookupUtils.GetChannelDataOffset(reader, null));
            Assert.ThrowsAny<Exception>(() => ChannelLookupUtils.GetChannelDataOffset(reader, new AliasType()));
        }

        [Fact]
        public void GetChannelDataReference_BuildsHandlesAndRefusesBadRequests()
        {
            Definition sd = new Definition();
            TargetType target = sd.AddTarget("A");
            SectionType device = Section(target, "Device");
            // Driver VI Exec Mode set to 2 is what device has and On Target lacks; On Target is
            // refused further down.
            device.SetU32Property("Driver VI Exec Mode", 2);
            ChannelType data = Channel(device, "Data");
            ChannelType scaled = Channel(device, "Scaled");
            scaled.IsScalable = true;
            Channel(device, "Scaled2").IsScalable = true;
            ChannelType outside = Channel(Section(target, "User"), "Outside");
            SectionType onTarget = Section(target, "On Target");
            ChannelType notImported = Channel(Section(sd.AddTarget("B"), "User"), "Not Imported");
            Assert.False(sd.Compile().IsError);
            // IDCache is a static dictionary in the stub, so these IDs stay registered for the
            // rest of the test run. 6999 is never added.
            IDCache.AddNodeToCache(6001, device);
            IDCache.AddNodeToCache(6002, data);
            IDCache.AddNodeToCache(6003, Node(device, "Scaled2"));
            IDCache.AddNodeToCache(6004, outside);
            IDCache.AddNodeToCache(6005, onTarget);
            IDCache.AddNodeToCache(6006, notImported);

            int handle;
            // The expected handle ORs a flag in the top bits with the channel index times 8.
            // Multiplication binds before |, so 0x20000000 | 3 * 8 is 0x20000018 for Data at index
            // 3.
            Assert.False(ChannelLookupUtils.GetChannelDataReference(6002, 6001, false, out handle).IsError);
            Assert.Equal(0x20000000 | 3 * 8, handle);
            // With the flag true, Scaled2 is expected under 0xE0000000 with 1 * 8, its position
            // after Scaled among the scalable channels. unchecked is needed because 0xE0000000 is
            // above int.MaxValue.
            ChannelLookupUtils.GetChannelDataReference(6003, 6001, true, out handle);
            Assert.Equal(unchecked((int)0xE0000000u) | 1 * 8, handle);
            // Outside is in another section of the same target and is expected at index 6, after
            // Data, Scaled and Scaled2 at 3 to 5.
            ChannelLookupUtils.GetChannelDataReference(6004, 6001, false, out handle);
            Assert.Equal(0x20000000 | 6 * 8, handle);
            // Not Imported lies on target B and is expected with all three top bits clear.
            ChannelLookupUtils.GetChannelDataReference(6006, 6001, false, out handle);
            Assert.Equal(0, handle & unchecked((int)0xE0000000u));

            // Outside is not scalable, so asking for it with the flag true fails.
            Assert.Equal(ErrorCode.ChannelDataReferenceFailure, ChannelLookupUtils.GetChannelDataReference(6004, 6001, true, out handle).Code);
            // An ID missing from the cache fails with NodeNotFondInCache, whether it is the
            // channel or the device argument.
            Assert.Equal(ErrorCode.NodeNotFondInCache, ChannelLookupUtils.GetChannelDataReference(6002, 6999, false, out handle).Code);
            Assert.Equal(ErrorCode.NodeNotFondInCache, ChannelLookupUtils.GetChannelDataReference(6999, 6001, false, out handle).Code);
            // On Target has no Driver VI Exec Mode, which gives DeviceExecutionModeNotSupported.
            Assert.Equal(ErrorCode.DeviceExecutionModeNotSupported, ChannelLookupUtils.GetChannelDataReference(6002, 6005, false, out handle).Code);
        }
    }
}
