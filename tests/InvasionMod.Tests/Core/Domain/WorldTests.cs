/*
 * Checks that WorldTierCalculator, built on the default BossTable, rates a world by its highest
 * defeated boss. It also checks boss lookup by prefab and how mod keys are named. Last, it checks
 * that CreativeModifiers picks out modifiers for free building or crafting. Two in-memory doubles
 * answer for the world's defeat records and its modifiers.
 */
using System.Collections.Generic;
using InvasionMod.Core.Domain.World;
using Xunit;

namespace InvasionMod.Tests.Core.Domain
{
    public class WorldTierTests
    {
        private sealed class Defeats : IWorldDefeats
        {
            public readonly HashSet<string> Dead = new HashSet<string>();

            /// <summary>
            /// Defeats are matched by prefab name only, so recording the same boss twice changes
            /// nothing.
            /// </summary>
            public bool IsDefeated(BossProgress boss)
            {
                return Dead.Contains(boss.Prefab);
            }

            public void Record(BossProgress boss)
            {
                Dead.Add(boss.Prefab);
            }
        }

        private readonly WorldTierCalculator _calculator = new WorldTierCalculator(BossTable.CreateDefault());

        [Fact]
        public void The_world_tier_is_the_highest_defeated_boss()
        {
            Defeats defeats = new Defeats();
            Assert.Equal(0, _calculator.ComputeTier(defeats));
            defeats.Record(_calculator.FindByPrefab("Bonemass"));
            defeats.Record(_calculator.FindByPrefab("Eikthyr"));
            // Bonemass alone sets the tier to 3. Eikthyr, recorded as well, does not raise it, yet
            // both count as defeated below.
            Assert.Equal(3, _calculator.ComputeTier(defeats));
            Assert.Equal(2, _calculator.Defeated(defeats).Count);
        }

        [Fact]
        public void Unknown_prefabs_are_no_boss_and_mod_keys_are_lower_case()
        {
            Assert.Null(_calculator.FindByPrefab("Greydwarf"));
            Assert.Equal(2, _calculator.FindByPrefab("gd_king").Tier);
            Assert.Equal("invasionmod_defeated_seekerqueen", BossTable.ModKeyName("SeekerQueen"));
        }

        private sealed class Modifiers : IWorldModifiers
        {
            /// <summary>
            /// Only one modifier is active at a time, and marks are never stored.
            /// </summary>
            public string Active;

            public bool IsActive(string modifier)
            {
                return modifier == Active;
            }

            public bool IsMarked(string key)
            {
                return false;
            }

            public void Mark(string key)
            {
            }
        }

        [Fact]
        public void Free_building_or_crafting_is_a_creative_world()
        {
            Assert.Equal("NoCraftCost", CreativeModifiers.FirstActive(new Modifiers { Active = "NoCraftCost" }));
            // An active modifier that is not a creative one yields null.
            Assert.Null(CreativeModifiers.FirstActive(new Modifiers { Active = "PlayerDamage" }));
        }
    }
}
