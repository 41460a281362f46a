/*
 * Checks the rules for finding a world to visit. LobbyCompatibilityPolicy judges a lobby against
 * the local version and mod fingerprint, one check after another, and the order of those checks
 * decides which reason is reported. TierGap compares the character's rank with the world's rank.
 * RandomWorldPick chooses among the compatible listings and uses an injected random function so
 * that its choice can be traced.
 */
using System.Collections.Generic;
using InvasionMod.Core.Domain.Discovery;
using Xunit;

namespace InvasionMod.Tests.Core.Domain
{
    public class LobbyCompatibilityTests
    {
        /// <summary>
        /// The defaults match the local version "0.9.8" and fingerprint "abc" passed below, so each
        /// test changes only the field it is about.
        /// </summary>
        private static LobbyDescriptor Lobby(string version = "0.9.8", string fingerprint = "abc", bool creative = false)
        {
            return new LobbyDescriptor { OwnerVersion = version, ModsFingerprint = fingerprint, CreativeUsed = creative };
        }

        [Fact]
        public void Same_minor_version_and_mods_are_compatible()
        {
            // Only major and minor are compared, so 0.9.1 passes against 0.9.8. Assert.Same
            // requires the shared Ok instance, not an equal copy.
            Assert.Same(LobbyCompatibility.Ok, LobbyCompatibilityPolicy.Evaluate(Lobby("0.9.1"), "0.9.8", "abc", null));
        }

        [Fact]
        public void Version_is_checked_first_and_blocks_other_minor_or_unreadable()
        {
            // This lobby also has other mods and a creative world, yet the reason names 0.8, so
            // the version check comes first. A null version and a null lobby are refused rather
            // than throwing.
            LobbyCompatibility other = LobbyCompatibilityPolicy.Evaluate(Lobby("0.8.0", "zzz", true), "0.9.8", "abc", null);
            Assert.False(other.Compatible);
            Assert.Contains("0.8", other.Reason);
            Assert.False(LobbyCompatibilityPolicy.Evaluate(Lobby(null), "0.9.8", "abc", null).Compatible);
            Assert.False(LobbyCompatibilityPolicy.Evaluate(null, "0.9.8", "abc", null).Compatible);
        }

        [Fact]
        public void Creative_world_is_blocked_before_its_mods_are_compared()
        {
            // The fingerprints differ here too, but the reason names the creative world, so that
            // check comes before the mod comparison.
            LobbyCompatibility verdict = LobbyCompatibilityPolicy.Evaluate(Lobby(creative: true, fingerprint: "zzz"), "0.9.8", "abc", "x");
            Assert.False(verdict.Compatible);
            Assert.Contains("creative", verdict.Reason);
        }

        [Fact]
        public void Other_mods_block_with_the_detail_or_else_both_fingerprints()
        {
            Assert.Contains("Valheim+", LobbyCompatibilityPolicy.Evaluate(Lobby(fingerprint: "zzz"), "0.9.8", "abc", modsMismatchDetail: "Valheim+").Reason);
            // Without a detail, the reason shows both the lobby's fingerprint and the local one.
            // An empty lobby fingerprint does not match "abc" and is refused.
            string raw = LobbyCompatibilityPolicy.Evaluate(Lobby(fingerprint: "zzz"), "0.9.8", "abc", modsMismatchDetail: null).Reason;
            Assert.Contains("zzz", raw);
            Assert.Contains("abc", raw);
            Assert.False(LobbyCompatibilityPolicy.Evaluate(Lobby(fingerprint: ""), "0.9.8", "abc", null).Compatible);
        }
    }

    public class TierGapTests
    {
        [Theory]
        [InlineData(3, 2)]
        [InlineData(3, 3)]
        [InlineData(3, 4)]
        public void One_rank_either_way_is_allowed(int home, int world)
        {
            // The first argument is the character's rank and the second is the world's rank. A gap
            // of one either way gives null, which means no block.
            Assert.Null(TierGap.BlockReason(home, world));
        }

        [Fact]
        public void Two_ranks_apart_or_an_unpublished_rank_blocks()
        {
            Assert.NotNull(TierGap.BlockReason(3, 5));
            Assert.NotNull(TierGap.BlockReason(5, 3));
            // A world rank of -1 blocks, while a character rank of -1 never blocks, even against
            // 7.
            Assert.NotNull(TierGap.BlockReason(3, -1));
        }

        [Fact]
        public void No_character_rank_never_blocks()
        {
            Assert.Null(TierGap.BlockReason(-1, 7));
        }

        [Fact]
        public void Describe_says_nothing_for_the_same_rank()
        {
            Assert.Null(TierGap.Describe(2, 2));
            // The text is the same for 1 against 2 in either order, and the same rank gives null.
            Assert.Contains("Black Forest", TierGap.Describe(1, 2));
            Assert.Contains("Black Forest", TierGap.Describe(2, 1));
        }
    }

    public class RandomWorldPickTests
    {
        private static WorldListing World(ulong owner, bool compatible = true)
        {
            // Only the owner id and the verdict matter to the pick, so the other lobby fields stay
            // at their defaults.
            return new WorldListing(new LobbyDescriptor { OwnerId = owner },
                compatible ? LobbyCompatibility.Ok : LobbyCompatibility.Blocked("no"));
        }

        [Fact]
        public void Picks_among_compatible_worlds_avoiding_the_last_owner()
        {
            List<WorldListing> results = new List<WorldListing> { World(1), World(2, false), World(3) };
            // Owner 2 is blocked, which leaves owners 1 and 3. With 1 as the last owner only 3
            // remains, even for a roll of 0.0. With last owner 0, the roll indexes the two in list
            // order: 0.0 picks 1, and 0.99 × 2 = 1.98 picks index 1, which is 3.
            Assert.Equal(3ul, RandomWorldPick.Choose(results, 1, () => 0.0).OwnerId);
            Assert.Equal(3ul, RandomWorldPick.Choose(results, 0, () => 0.99).OwnerId);
            Assert.Equal(1ul, RandomWorldPick.Choose(results, 0, () => 0.0).OwnerId);
        }

        [Fact]
        public void Repeats_the_last_owner_only_when_he_is_the_only_choice()
        {
            // The last owner is picked again when he is the only choice, and a roll of 1.0 still
            // lands on that single listing.
            Assert.Equal(1ul, RandomWorldPick.Choose(new[] { World(1) }, 1, () => 1.0).OwnerId);
        }

        [Fact]
        public void Nothing_compatible_gives_null()
        {
            Assert.Null(RandomWorldPick.Choose(new[] { World(1, false) }, 0, () => 0.5));
            // A null list gives null instead of throwing.
            Assert.Null(RandomWorldPick.Choose(null, 0, () => 0.5));
        }
    }
}
