using System;
using System.Collections.Generic;

namespace InvasionMod.Core.Domain.Tiers
{
    /// <summary>
    /// An item's tier: the table's when it lists the item, else the highest tier among its recipe's
    /// ingredients, followed down the recipes. Results are cached until Invalidate (a world's
    /// recipes can differ). A recipe loop adds nothing to the item that closes it.
    /// </summary>
    public sealed class TierResolver : ITierResolver
    {
        private readonly TierTable _table;
        private readonly ItemKey _key;
        private readonly IRecipeIndex _recipes;
        private readonly Dictionary<string, int> _cache = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly HashSet<string> _resolving = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Loops met so far; a value computed across a loop is not cached below the top.</summary>
        private int _loops;

        public TierResolver(TierTable table, ItemKey key, IRecipeIndex recipes)
        {
            _table = table ?? throw new ArgumentNullException(nameof(table));
            _key = key ?? throw new ArgumentNullException(nameof(key));
            _recipes = recipes ?? throw new ArgumentNullException(nameof(recipes));
        }

        public int Resolve(string itemName)
        {
            if (string.IsNullOrEmpty(itemName))
            {
                return 0;
            }

            if (_table.TryGetTier(itemName, out int tier))
            {
                return tier;
            }

            string key = _key.Normalize(itemName);
            if (_cache.TryGetValue(key, out tier))
            {
                return tier;
            }

            if (!_resolving.Add(key))
            {
                _loops++;
                return 0;
            }

            int loopsBefore = _loops;
            try
            {
                IReadOnlyList<string> ingredients = _recipes.IngredientsOf(itemName);
                if (ingredients != null)
                {
                    foreach (string ingredient in ingredients)
                    {
                        tier = Math.Max(tier, Resolve(ingredient));
                    }
                }
            }
            finally
            {
                _resolving.Remove(key);
            }

            // Inside a loop the value may lack what the loop's start brings; only the top call,
            // which holds everything, or a loop-free value is kept.
            if (_loops == loopsBefore || _resolving.Count == 0)
            {
                _cache[key] = tier;
            }

            return tier;
        }

        public void Invalidate()
        {
            _cache.Clear();
        }
    }
}
