/*
 * Checks tier lookups for materials and crafted items. TierTable maps materials to tiers, matching
 * either the item name or the prefab name through ItemKey normalizing, and can be extended with
 * aliases. TierResolver gives an item the highest tier found down its recipes through an
 * IRecipeIndex, and caches each result until Invalidate is called.
 */
using System.Collections.Generic;
using System.Linq;
using InvasionMod.Core.Domain.Tiers;
using Xunit;

namespace InvasionMod.Tests.Core.Domain
{
    public class TierTableTests
    {
        private readonly ItemKey _key = new ItemKey();

        [Fact]
        public void Materials_are_found_by_item_name_or_prefab()
        {
            TierTable table = TierTable.CreateDefault(_key);
            // Bronze is tier 1, iron scrap is tier 2, and the prefab name BlackMetal finds tier 4.
            // Wood is not in the table, so TryGetTier returns false.
            Assert.True(table.TryGetTier("$item_bronze", out int bronze));
            Assert.Equal(1, bronze);
            Assert.True(table.TryGetTier("$item_iron_scrap", out int scrap));
            Assert.Equal(2, scrap);
            Assert.True(table.TryGetTier("BlackMetal", out int blackMetal));
            Assert.Equal(4, blackMetal);
            Assert.False(table.TryGetTier("$item_wood", out _));
        }

        [Fact]
        public void The_default_table_has_no_collisions()
        {
            // No two materials in the default table normalize to the same key.
            Assert.Empty(TierTable.CreateDefault(_key).Collisions);
        }

        [Fact]
        public void A_material_missing_from_the_game_is_reported_until_aliased()
        {
            TierTable table = TierTable.CreateDefault(_key);
            // Against an empty game every material is missing, so this builds a game that holds
            // every material, normalized by the same ItemKey.
            HashSet<string> game = new HashSet<string>(table.MissingFrom(new HashSet<string>()).Select(_key.Normalize));
            game.Remove(_key.Normalize("FlametalNew"));
            game.Add(_key.Normalize("$item_flametal"));
            // The game now has $item_flametal instead of FlametalNew, so FlametalNew is the only
            // material reported missing.
            Assert.Equal(new[] { "FlametalNew" }, table.MissingFrom(game));

            // The alias lets $item_flametal stand for FlametalNew, which clears the report and
            // gives $item_flametal FlametalNew's tier of 6.
            Assert.True(table.AddAlias("FlametalNew", "$item_flametal"));
            Assert.Empty(table.MissingFrom(game));
            Assert.True(table.TryGetTier("$item_flametal", out int tier));
            Assert.Equal(6, tier);
            // An alias for a name that is not in the table is refused with false.
            Assert.False(table.AddAlias("NotListed", "$item_other"));
        }
    }

    public class TierResolverTests
    {
        private sealed class Recipes : IRecipeIndex
        {
            public readonly Dictionary<string, string[]> ByOutput = new Dictionary<string, string[]>();

            public IReadOnlyList<string> IngredientsOf(string outputName)
            {
                // An item with no recipe has no ingredients instead of failing.
                return ByOutput.TryGetValue(outputName, out string[] ingredients) ? ingredients : new string[0];
            }
        }

        private readonly Recipes _recipes = new Recipes();
        private readonly TierResolver _resolver;

        public TierResolverTests()
        {
            ItemKey key = new ItemKey();
            _resolver = new TierResolver(TierTable.CreateDefault(key), key, _recipes);
        }

        [Fact]
        public void An_item_takes_the_highest_tier_down_its_recipes()
        {
            _recipes.ByOutput["$item_mace_iron"] = new[] { "$item_wood", "$item_iron", "$item_bronze" };
            _recipes.ByOutput["$item_shield_iron"] = new[] { "$item_mace_iron", "$item_silver" };
            // The iron mace is max(wood 0, iron 2, bronze 1) = 2. The iron shield is max(mace 2,
            // silver 3) = 3, so the resolver recurses through crafted ingredients. An unknown item
            // or null gives 0.
            Assert.Equal(2, _resolver.Resolve("$item_mace_iron"));
            Assert.Equal(3, _resolver.Resolve("$item_shield_iron"));
            Assert.Equal(0, _resolver.Resolve("$item_club"));
            Assert.Equal(0, _resolver.Resolve(null));
        }

        [Fact]
        public void A_recipe_loop_ends_and_caches_no_short_value()
        {
            _recipes.ByOutput["$item_a"] = new[] { "$item_b", "$item_silver" };
            _recipes.ByOutput["$item_b"] = new[] { "$item_a" };
            // Item a needs b, and b needs a. Resolving a must stop the loop and still see silver's
            // 3.
            Assert.Equal(3, _resolver.Resolve("$item_a"));
            // If b were cached with the partial value it had while a was being resolved, this
            // would be lower than 3.
            Assert.Equal(3, _resolver.Resolve("$item_b"));
        }

        [Fact]
        public void Results_are_cached_until_invalidated()
        {
            _recipes.ByOutput["$item_arrow"] = new[] { "$item_wood" };
            Assert.Equal(0, _resolver.Resolve("$item_arrow"));
            _recipes.ByOutput["$item_arrow"] = new[] { "$item_obsidian" };
            // The result 0 is served from the cache even though the recipe now uses obsidian.
            // After Invalidate, obsidian's tier of 3 is read.
            Assert.Equal(0, _resolver.Resolve("$item_arrow"));
            _resolver.Invalidate();
            Assert.Equal(3, _resolver.Resolve("$item_arrow"));
        }
    }
}
