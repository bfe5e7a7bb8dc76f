/*
 * Tests DynamicDataCache sharing between two targets. The constructor compiles a definition with
 * Scalar and a two-element Vector on target A and Reader on target B. Each test registers A's
 * channels for B, checks the offsets B sees, then unregisters or resets. xUnit builds a new
 * instance per test, so every test starts from a freshly compiled definition and makes its own
 * caches.
 */
using NationalInstruments.VeriStand.SystemStorage;
using Xunit;
using static NationalInstruments.VeriStand.Compiler.Tests.Definition;

namespace NationalInstruments.VeriStand.Compiler.Tests
{
    public class DynamicDataCacheTests
    {
        private readonly TargetType m_first;
        private readonly TargetType m_second;
        private readonly ChannelType m_scalar;
        private readonly ChannelType m_vector;
        private readonly ChannelType m_reader;

        public DynamicDataCacheTests()
        {
            Definition sd = new Definition();
            m_first = sd.AddTarget("A");
            m_second = sd.AddTarget("B");
            SectionType user = Section(m_first, "User");
            m_scalar = Channel(user, "Scalar");
            m_vector = Channel(user, "Vector", 2, 1);
            m_reader = Channel(Section(m_second, "User"), "Reader");
            Assert.False(sd.Compile().IsError);
        }

        /// <summary>
        /// Registers the given sources for Reader, passed twice, and drops the session ID and the
        /// export and import collections. The tests use it where only the error or the offsets
        /// matter.
        /// </summary>
        private Error Register(DynamicDataCache cache, out int[] offsets, params ChannelType[] sources)
        {
            ulong sessionID;
            DynamicRegistrationCollection[] exports, imports;
            return cache.RegisterDynamicSharing(new BaseNodeType[] { m_reader, m_reader }, sources, out sessionID, out offsets, out exports, out imports);
        }

        [Fact]
        public void DynamicSharing_RegistersLooksUpUnregistersAndResets()
        {
            // The same registrations are refused in the tests below when this 3 is 1 or 2.
            DynamicDataCache cache = new DynamicDataCache(new[] { m_first, m_second }, 3);
            ulong sessionID;
            int[] offsets;
            DynamicRegistrationCollection[] exports, imports;

            Error error = cache.RegisterDynamicSharing(new BaseNodeType[] { m_reader, m_reader }, new BaseNodeType[] { m_scalar, m_vector },
                out sessionID, out offsets, out exports, out imports);

            Assert.False(error.IsError);
            // Offsets start at 4, past B's three system channels and Reader at 3. Vector is
            // expected at 5 although it has two elements, so each offset is where a channel
            // begins.
            Assert.Equal(new[] { 4, 5 }, offsets);
            // Exports are grouped under the sources' target A and imports under the reader's
            // target B, with one collection of each here.
            Assert.Same(m_first, Assert.Single(exports).Target);
            Assert.Equal(new[] { m_scalar, m_vector }, exports[0].Channels);
            Assert.Same(m_second, Assert.Single(imports).Target);
            Assert.Equal(new[] { 4, 5 }, imports[0].ChannelsImportOffset);
            Assert.Equal(5, cache.LookupDynamicDataOffset(m_reader, m_vector));

            // Unregistering hands back the same export and import collections as the registration.
            // After that the lookup gives -1.
            cache.UnRegisterDynamicSharing(sessionID, out exports, out imports);
            Assert.Equal(new[] { m_scalar, m_vector }, Assert.Single(exports).Channels);
            Assert.Equal(new[] { 4, 5 }, Assert.Single(imports).ChannelsImportOffset);
            Assert.Equal(-1, cache.LookupDynamicDataOffset(m_reader, m_vector));

            Assert.False(Register(cache, out offsets, m_vector).IsError);
            // Reset drops every registration at once and needs no session ID.
            cache.ResetDynamicSharing();
            Assert.Equal(-1, cache.LookupDynamicDataOffset(m_reader, m_vector));
        }

        [Fact]
        public void RegisterDynamicSharing_RefusesUnsupportedTargetAndFullTable()
        {
            int[] offsets;
            DynamicDataCache firstOnly = new DynamicDataCache(new[] { m_first }, 3);
            // firstOnly lacks target B, where Reader lives, so the registration is refused.
            Assert.Equal(ErrorCode.DynamicDataNotSupportedInTarget, Register(firstOnly, out offsets, m_scalar).Code);

            DynamicDataCache cache = new DynamicDataCache(new[] { m_first, m_second }, 3);
            // A channel with no parent has no target, so the whole call fails. Scalar, registered
            // in the same call, is not left behind either.
            Assert.Equal(ErrorCode.DynamicDataNotSupportedInTarget, Register(cache, out offsets, m_scalar, new ChannelType { Name = "No Target" }).Code);
            Assert.Equal(-1, cache.LookupDynamicDataOffset(m_reader, m_scalar));

            DynamicDataCache small = new DynamicDataCache(new[] { m_first, m_second }, 1);
            // With 1 instead of 3, the two-element Vector alone is refused.
            Assert.Equal(ErrorCode.TooManyAliasesInSystem, Register(small, out offsets, m_vector).Code);
        }

        [Fact]
        public void RegisterDynamicSharing_FailedSessionLeavesNoEntryInSharedSlots()
        {
            DynamicDataCache cache = new DynamicDataCache(new[] { m_first, m_second }, 2);
            ulong sessionID;
            int[] offsets;
            DynamicRegistrationCollection[] exports, imports;
            // With 2 here, this first session for Scalar alone succeeds, while the next one, for
            // Scalar with Vector, fails.
            cache.RegisterDynamicSharing(new BaseNodeType[] { m_reader }, new BaseNodeType[] { m_scalar }, out sessionID, out offsets, out exports, out imports);
            Assert.Equal(ErrorCode.TooManyAliasesInSystem, Register(cache, out offsets, m_scalar, m_vector).Code);

            // Once the only successful session is gone, nothing of the failed one may remain.
            // Scalar has no offset, and Vector fits from 4, the first shared offset on B.
            cache.UnRegisterDynamicSharing(sessionID, out exports, out imports);

            Assert.Equal(-1, cache.LookupDynamicDataOffset(m_reader, m_scalar));
            Assert.False(Register(cache, out offsets, m_vector).IsError);
            Assert.Equal(4, offsets[0]);
        }
    }
}
