/*
 * Covers the covenant rules that the tests can reach. CovenantTable turns token counts into ranks,
 * deeds into earnings, saved strings into pacts and badges into plate titles and wait texts.
 * CovenantBadge packs a pact and a rank into one integer code. TokenCooldowns keeps per-victim
 * cooldowns and survives a save and load through Serialize and Parse.
 */
using InvasionMod.Core.Domain.Covenants;
using Xunit;

namespace InvasionMod.Tests.Core.Domain
{
    public class CovenantTableTests
    {
        /// <summary>
        /// The rows sit on each side of both steps: 2 tokens is still rank 0, 3 through 9 is rank
        /// 1, and 10 reaches rank 2.
        /// </summary>
        [Theory]
        [InlineData(2, 0)]
        [InlineData(3, 1)]
        [InlineData(9, 1)]
        [InlineData(10, 2)]
        public void Ranks_come_at_3_and_10_tokens(int tokens, int rank)
        {
            Assert.Equal(rank, CovenantTable.RankOf(tokens));
        }

        [Fact]
        public void Red_earns_for_slaying_the_host_and_Blue_for_slaying_an_invader()
        {
            Assert.True(CovenantTable.Earns(Covenant.Red, CovenantDeed.SlewHost));
            Assert.True(CovenantTable.Earns(Covenant.Blue, CovenantDeed.SlewInvader));
            Assert.False(CovenantTable.Earns(Covenant.Red, CovenantDeed.SlewInvader));
            Assert.False(CovenantTable.Earns(Covenant.Blue, CovenantDeed.SlewHost));
            // A player with no pact earns nothing, even for a deed that earns for Red.
            Assert.False(CovenantTable.Earns(Covenant.None, CovenantDeed.SlewHost));
        }

        [Fact]
        public void Only_the_saved_numbers_1_and_2_are_pacts()
        {
            Assert.Equal(Covenant.Red, CovenantTable.Parse("1"));
            Assert.Equal(Covenant.Blue, CovenantTable.Parse("2"));
            // Any other saved string gives None, and so does null, without throwing.
            Assert.Equal(Covenant.None, CovenantTable.Parse("3"));
            Assert.Equal(Covenant.None, CovenantTable.Parse(null));
        }

        [Fact]
        public void A_plate_shows_Red_on_invaders_and_Blue_only_during_an_invasion()
        {
            CovenantBadge red = new CovenantBadge(Covenant.Red, 1);
            CovenantBadge blue = new CovenantBadge(Covenant.Blue, 2);
            // The first flag alone is enough for Red to show "Raider". Blue gets its title only
            // when the first flag is false and the second is true.
            Assert.Equal("Raider", CovenantTable.PlateTitle(red, true, false));
            Assert.Null(CovenantTable.PlateTitle(blue, true, true));
            Assert.Null(CovenantTable.PlateTitle(blue, false, false));
            Assert.Equal("Shield of Midgard", CovenantTable.PlateTitle(blue, false, true));
            Assert.Equal("Alpha, Raider", CovenantTable.TitledName("Alpha", red));
            // At rank 0 the name stays bare, so a badge adds its title only from rank 1 on.
            Assert.Equal("Alpha", CovenantTable.TitledName("Alpha", new CovenantBadge(Covenant.Red, 0)));
        }

        [Fact]
        public void Waits_round_up()
        {
            // Waits are shown in whole hours rounded up, so 3601 s becomes 2 h. The smallest text
            // is "1 min", even for zero seconds.
            Assert.Equal("24 h", CovenantTable.WaitText(CovenantTable.ChangeWaitSeconds));
            Assert.Equal("2 h", CovenantTable.WaitText(3601));
            Assert.Equal("1 min", CovenantTable.WaitText(0));
        }
    }

    public class CovenantBadgeTests
    {
        [Fact]
        public void The_code_packs_pact_and_rank_and_decodes_back()
        {
            CovenantBadge badge = new CovenantBadge(Covenant.Blue, 1);
            // The expected numbers fit the pact number in the tens and the rank in the units: Blue
            // is 2 and the rank is 1, giving 21.
            Assert.Equal(21, badge.Code);
            CovenantBadge back = CovenantBadge.FromCode(21);
            Assert.Equal(Covenant.Blue, back.Covenant);
            Assert.Equal(1, back.Rank);
        }

        [Fact]
        public void Unknown_codes_lose_the_badge_and_ranks_are_clamped()
        {
            Assert.Equal(Covenant.None, CovenantBadge.FromCode(31).Covenant);
            Assert.Equal(Covenant.None, CovenantBadge.FromCode(-5).Covenant);
            // Read the same way, 19 is Red with a rank of 9, which is clamped to MaxRank. Code 31
            // names no pact, and -5 is out of range, so both give None.
            Assert.Equal(CovenantTable.MaxRank, CovenantBadge.FromCode(19).Rank);
            // A badge with no pact keeps no rank, whatever rank it is built with.
            Assert.Equal(0, new CovenantBadge(Covenant.None, 2).Rank);
        }
    }

    public class TokenCooldownsTests
    {
        [Fact]
        public void A_victim_cools_for_an_hour_whatever_the_case_of_his_name()
        {
            TokenCooldowns cooldowns = new TokenCooldowns();
            cooldowns.Mark("Alpha", 1000);
            // The name is matched without regard to case. Cooling lasts until one second before
            // Mark's time plus CooldownSeconds and ends exactly at that sum.
            Assert.True(cooldowns.IsCooling("ALPHA", 1000 + TokenCooldowns.CooldownSeconds - 1));
            Assert.False(cooldowns.IsCooling("alpha", 1000 + TokenCooldowns.CooldownSeconds));
            Assert.False(cooldowns.IsCooling("Beta", 1000));
        }

        [Fact]
        public void Saving_keeps_running_cooldowns_only_and_skips_malformed_pairs()
        {
            TokenCooldowns cooldowns = new TokenCooldowns();
            cooldowns.Mark("Alpha", 1000);
            cooldowns.Mark("Beta", 0);
            // At 4000 Beta, marked at 0, has run out and Alpha, marked at 1000, has not, so only
            // Alpha is written. The appended ",junk,1:x" holds pairs that Parse must skip without
            // failing.
            TokenCooldowns loaded = TokenCooldowns.Parse(cooldowns.Serialize(4000) + ",junk,1:x");
            Assert.True(loaded.IsCooling("Alpha", 4000));
            // The check at time 0, when a kept Beta would still be cooling, proves that Beta was
            // dropped on saving.
            Assert.False(loaded.IsCooling("Beta", 0));
            // A null save text loads as an empty set, which serializes to an empty string.
            Assert.Equal(string.Empty, TokenCooldowns.Parse(null).Serialize(0));
        }
    }
}
