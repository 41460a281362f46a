/*
 * Maps the name of each crafted item to the names of its ingredients, built lazily from the recipe
 * list that ObjectDB holds at build time. Every query calls EnsureBuilt, which fills the
 * dictionary once ObjectDB exists and then stays idle until Invalidate clears it. When several
 * recipes produce the same output, only the first one in list order is indexed. Queries never
 * return null; missing data yields a shared empty array.
 */
using System;
using System.Collections.Generic;
using InvasionMod.Core.Domain.Tiers;

namespace InvasionMod.Infrastructure.Mods
{
    /// <summary>
    /// Indice producto→ingredientes construido desde el <c>ObjectDB.m_recipes</c> real, que incluye
    /// lo que ponen otros mods.
    /// </summary>
    public sealed class ObjectDbRecipeIndex : IRecipeIndex
    {
        /// <summary>
        /// Comparacion ordinal, como las demas claves del mod.
        /// </summary>
        private readonly Dictionary<string, string[]> _byOutput = new Dictionary<string, string[]>(StringComparer.Ordinal);

        /// <summary>
        /// Becomes true only once ObjectDB exists. Until then, every query builds nothing, returns
        /// empty results and tries again on the next call.
        /// </summary>
        private bool _built;

        public void EnsureBuilt()
        {
            if (_built || ObjectDB.instance == null)
            {
                return;
            }

            // The index is marked as built before the recipes are read. A null m_recipes list
            // therefore leaves an empty index that is not retried until Invalidate is called.
            _built = true;
            _byOutput.Clear();

            List<Recipe> recipes = ObjectDB.instance.m_recipes;
            if (recipes == null)
            {
                return;
            }

            for (int i = 0; i < recipes.Count; i++)
            {
                Recipe recipe = recipes[i];
                if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData == null)
                {
                    continue;
                }

                // Keys are the shared item name, m_shared.m_name. This is the same kind of name
                // that the auditor passes to HasRecipe.
                string output = recipe.m_item.m_itemData.m_shared.m_name;
                // When an output already has an entry, later recipes for it are skipped, so the
                // first recipe wins.
                if (string.IsNullOrEmpty(output) || _byOutput.ContainsKey(output))
                {
                    continue;
                }

                _byOutput.Add(output, ResourcesOf(recipe));
            }
        }

        private static readonly string[] NoIngredients = new string[0];

        private static string[] ResourcesOf(Recipe recipe)
        {
            Piece.Requirement[] resources = recipe.m_resources;
            if (resources == null || resources.Length == 0)
            {
                return NoIngredients;
            }

            // Receta sin material valido = sin ingredientes.
            List<string> names = new List<string>(resources.Length);
            for (int i = 0; i < resources.Length; i++)
            {
                // Requirements with a missing item, item data or name are skipped. For example,
                // resources [A, null, B] yield [A, B].
                string name = resources[i]?.m_resItem?.m_itemData?.m_shared?.m_name;
                if (!string.IsNullOrEmpty(name))
                {
                    names.Add(name);
                }
            }

            // If every requirement was skipped, the recipe is treated as having no ingredients.
            return names.Count > 0 ? names.ToArray() : NoIngredients;
        }

        /// <summary>
        /// Materiales de cuya receta sale el item. Devuelve la misma lista vacia de constante
        /// para no alocar por cada chequeo.
        /// </summary>
        public IReadOnlyList<string> IngredientsOf(string outputName)
        {
            EnsureBuilt();
            // A null name and an unknown output both return the shared empty array.
            return outputName != null && _byOutput.TryGetValue(outputName, out string[] ingredients) ? ingredients : NoIngredients;
        }

        public bool HasRecipe(string outputName)
        {
            EnsureBuilt();
            return outputName != null && _byOutput.ContainsKey(outputName);
        }

        public int RecipeCount
        {
            get
            {
                EnsureBuilt();
                return _byOutput.Count;
            }
        }

        public void Invalidate()
        {
            // The next query rebuilds the index from whatever ObjectDB holds at that moment.
            _built = false;
            _byOutput.Clear();
        }
    }
}
