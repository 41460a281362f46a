/*
 * Checks the gear and skill limits of a visit. ProgressionGate gets base tiers from an
 * ITierResolver, raises them by quality and compares them with a world tier. HostSkills caps each
 * skill at the host's level plus a margin. GuardianPowerTable allows a power from its tier on.
 */
using System.Collections.Generic;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Tiers;
using Xunit;

namespace InvasionMod.Tests.Core.Domain
{
    public class ProgressionGateTests
    {
        private sealed class FixedTiers : ITierResolver
        {
            public int Resolve(string itemName)
            {
                // Only the iron sword has a tier, 2, and every other name resolves to 0.
                return itemName == "$item_sword_iron" ? 2 : 0;
            }
        }

        private readonly ProgressionGate _gate = new ProgressionGate(new FixedTiers());

        [Fact]
        public void Quality_above_two_adds_a_tier_each_and_stays_on_the_scale()
        {
            Assert.Equal(2, _gate.TierOf("$item_sword_iron", 2));
            // Each quality level above 2 adds one tier, so the tier-2 sword at quality 4 becomes
            // 4. WithQuality(6, 9) would give 6 + 7 = 13, which is held at TierScale.Max.
            Assert.Equal(4, _gate.TierOf("$item_sword_iron", 4));
            Assert.Equal(TierScale.Max, ProgressionGate.WithQuality(6, 9));
        }

        [Fact]
        public void An_item_exceeds_only_above_the_world_tier()
        {
            Assert.False(_gate.Exceeds("$item_sword_iron", 2));
            Assert.True(_gate.Exceeds("$item_sword_iron", 1));
            // The sword at quality 3 counts as tier 3, which is above the world tier of 2. Allows
            // is the opposite of Exceeds: tier 2 fits world 2.
            Assert.True(_gate.Exceeds("$item_sword_iron", 3, 2));
            Assert.True(_gate.Allows("$item_sword_iron", 2));
        }
    }

    public class HostSkillsTests
    {
        [Fact]
        public void A_skill_is_capped_at_the_host_level_plus_margin_and_never_above_100()
        {
            HostSkills host = new HostSkills(new[] { new KeyValuePair<int, float>(1, 10f), new KeyValuePair<int, float>(2, 95f) }, 10);
            // The margin is 10, so skill 1 is capped at 10 + 10 = 20. Skill 2 would reach 95 + 10
            // = 105 but is held at 100. Skill 3, which the host lacks, is capped at 0 + 10. A
            // level below its cap, such as 5, is returned unchanged.
            Assert.Equal(20f, host.Cap(1, 50f));
            Assert.Equal(100f, host.CapFor(2));
            Assert.Equal(10f, host.Cap(3, 40f));
            Assert.Equal(5f, host.Cap(1, 5f));
        }

        [Fact]
        public void The_margin_is_held_between_0_and_100()
        {
            // A margin of -5 is raised to 0, which leaves the cap at the host's 10. Unknown has no
            // host levels, so its cap is the default margin alone.
            Assert.Equal(10f, new HostSkills(new[] { new KeyValuePair<int, float>(1, 10f) }, -5).CapFor(1));
            Assert.Equal(HostSkills.DefaultMargin, HostSkills.Unknown.CapFor(1));
        }
    }

    public class GuardianPowerTableTests
    {
        [Fact]
        public void A_power_is_allowed_from_its_boss_tier_on_and_unknown_powers_always()
        {
            Assert.True(GuardianPowerTable.Allows("GP_Bonemass", 3));
            Assert.False(GuardianPowerTable.Allows("GP_Bonemass", 2));
            // GP_Fader is still refused at tier 6. Names not in the table, the empty one included,
            // are allowed at any tier.
            Assert.False(GuardianPowerTable.Allows("GP_Fader", 6));
            Assert.True(GuardianPowerTable.Allows("GP_Unknown", 0));
            Assert.True(GuardianPowerTable.Allows("", 0));
        }
    }
}
