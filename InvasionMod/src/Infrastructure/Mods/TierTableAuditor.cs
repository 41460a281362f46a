/*
 * Runs one audit of the material tier table against the items in ObjectDB and logs the results.
 * Run first collects every item display name, the normalised item keys, and a map from normalised
 * prefab name to display name. It then lets AddPrefabAliases register table entries that match a
 * prefab, and classifies each item by table tier first and by recipe second. Finally it logs
 * missing entries, normalisation collisions and counts. AddPrefabAliases writes to the shared
 * TierTable, so Run changes later tier lookups as well as producing log output.
 */
using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Tiers;
using UnityEngine;

namespace InvasionMod.Infrastructure.Mods
{
    /// <summary>
    /// Contrasta la tabla de materiales contra los items que existen de verdad y avisa de todo lo
    /// que no cierra.
    ///
    /// <para>Si un material de la tabla tiene un typo, no coincide con ningun item y deja de
    /// clasificar nada, sin ningun error a la vista.</para>
    ///
    /// <para>Escala de los avisos:</para>
    /// <list type="bullet">
    /// <item><description>material de la tabla que no existe → aviso firme, es siempre un error;</description></item>
    /// <item><description>colision de nombre normalizado → aviso, y lo dice la propia TierTable;</description></item>
    /// <item><description>items sin receta ni material en la tabla → aviso con la lista.</description></item>
    /// </list>
    /// </summary>
    internal sealed class TierTableAuditor
    {
        /// <summary>
        /// Limits only how many names are listed; the unclassified counter keeps counting. For
        /// example, 55 unclassified items are reported as a count of 55 with 40 names listed.
        /// </summary>
        private const int MaxUnclassifiedListed = 40;

        private readonly ItemKey _key;
        private readonly TierTable _table;
        private readonly ObjectDbRecipeIndex _recipes;
        private readonly IModLogger _log;

        public TierTableAuditor(ItemKey key, TierTable table, ObjectDbRecipeIndex recipes, IModLogger log)
        {
            _key = key;
            _table = table;
            _recipes = recipes;
            _log = log;
        }

        public void Run()
        {
            if (ObjectDB.instance == null)
            {
                _log.Warning("TierTable: ObjectDB.instance es null, no se puede auditar la tabla.");
                return;
            }

            // The index is built up front, so HasRecipe and RecipeCount below read a filled index.
            _recipes.EnsureBuilt();

            List<string> itemNames = new List<string>();
            HashSet<string> gameItemKeys = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<string, string> nameByPrefab = new Dictionary<string, string>(StringComparer.Ordinal);
            if (ObjectDB.instance.m_items != null)
            {
                for (int i = 0; i < ObjectDB.instance.m_items.Count; i++)
                {
                    GameObject prefab = ObjectDB.instance.m_items[i];
                    // Prefabs without an ItemDrop or with an empty shared name are ignored
                    // entirely and never counted.
                    string name = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }

                    itemNames.Add(name);
                    // Keys are normalised through _key so that this set can be compared with the
                    // table entries in MissingFrom.
                    gameItemKeys.Add(_key.Normalize(name));

                    string prefabKey = _key.Normalize(prefab.name);
                    // The first item seen for a given normalised prefab name wins. Prefab names
                    // that normalise to an empty string are skipped.
                    if (prefabKey.Length > 0 && !nameByPrefab.ContainsKey(prefabKey))
                    {
                        nameByPrefab.Add(prefabKey, name);
                    }
                }
            }

            // This must run before the classification loop, so that freshly aliased entries
            // already give items a tier through TryGetTier below.
            AddPrefabAliases(gameItemKeys, nameByPrefab);

            int viaTable = 0;
            int viaRecipe = 0;
            int unclassified = 0;
            List<string> unclassifiedNames = new List<string>();

            for (int i = 0; i < itemNames.Count; i++)
            {
                string name = itemNames[i];
                // The table takes priority. An item that is in the table and also has a recipe is
                // counted only under viaTable.
                if (_table.TryGetTier(name, out int _))
                {
                    viaTable++;
                    continue;
                }

                if (_recipes.HasRecipe(name))
                {
                    viaRecipe++;
                    continue;
                }

                // Solo cuenta como "sin clasificar" lo que usa una clave de localizacion $item_.
                if (IsRealItem(name))
                {
                    unclassified++;
                    // Only the first MaxUnclassifiedListed names are kept for the warning.
                    if (unclassifiedNames.Count < MaxUnclassifiedListed)
                    {
                        unclassifiedNames.Add(name);
                    }
                }
            }

            ReportMissing(gameItemKeys);
            ReportCollisions();
            ReportHealth(viaTable, viaRecipe, unclassified, unclassifiedNames);
        }

        /// <summary>
        /// Un material de la tabla que no coincide con ningun nombre de item pero si con el nombre
        /// de un prefab se agrega como alias de la clave real del item. Solo suma, asi nunca oculta
        /// a <see cref="ReportMissing"/>: si el prefab tambien falta en el juego, sigue avisando igual.
        /// </summary>
        private void AddPrefabAliases(HashSet<string> gameItemKeys, Dictionary<string, string> nameByPrefab)
        {
            // Each table entry that matches no item key is retried as a prefab name, compared
            // after the same normalisation.
            IReadOnlyList<string> missing = _table.MissingFrom(gameItemKeys);
            for (int i = 0; i < missing.Count; i++)
            {
                string entry = missing[i];
                if (!nameByPrefab.TryGetValue(_key.Normalize(entry), out string displayName))
                {
                    continue;
                }

                // A line is logged only when AddAlias reports true.
                if (_table.AddAlias(entry, displayName))
                {
                    _log.Info($"TierTable: {entry} no coincide con ninguna clave de item, pero si con un prefab. Se clasifica por su clave real: {displayName}.");
                }
            }
        }

        private void ReportMissing(HashSet<string> gameItemKeys)
        {
            IReadOnlyList<string> missing = _table.MissingFrom(gameItemKeys);
            if (missing.Count == 0)
            {
                return;
            }

            // A single warning lists every missing entry, separated by commas.
            _log.Warning($"TierTable: {missing.Count} material(es) de la tabla NO existen en el juego, revisar el " +
                         "mapeo material->jefe: " + string.Join(", ", missing));
        }

        private void ReportCollisions()
        {
            // The key of each pair is the normalised key that two materials share.
            foreach (KeyValuePair<string, string> pair in _table.Collisions)
            {
                _log.Warning($"TierTable: dos materiales dan la misma clave normalizada ({pair.Key}), " +
                             "asi que el segundo se clasifica con el rango del primero. Revisar la tabla.");
            }
        }

        private void ReportHealth(int viaTable, int viaRecipe, int unclassified, List<string> unclassifiedNames)
        {
            // viaTable equal to zero means no item got its tier from the table, however many were
            // classified by recipe.
            string state = viaTable > 0
                ? "la tabla esta activa"
                : "LA TABLA NO MATCHEA NADA, el tope no esta limitando nada";
            _log.Info($"TierTable: {_recipes.RecipeCount} recetas indexadas. Items con rango por tabla: {viaTable}, " +
                      $"por receta: {viaRecipe}, sin clasificar: {unclassified}. {state}");

            if (unclassifiedNames.Count == 0)
            {
                return;
            }

            // The warning names the lowest tier, TierScale.Min, as the tier these items fall into.
            _log.Warning("TierTable: estos items no tienen receta ni material en la tabla, asi que caen en rango " +
                         $"{TierScale.Name(TierScale.Min)} y SIEMPRE pasan. Si alguno no deberia pasar, agregalo a la tabla:\n  " +
                         string.Join("\n  ", unclassifiedNames));
        }

        private static bool IsRealItem(string name)
        {
            // The prefix check is ordinal and case-sensitive. A name like "$item_sword" counts,
            // while names without this exact prefix are never counted as unclassified.
            return name.StartsWith("$item_", System.StringComparison.Ordinal);
        }
    }
}
