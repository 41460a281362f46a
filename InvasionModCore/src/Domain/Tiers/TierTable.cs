using System;
using System.Collections.Generic;

namespace InvasionMod.Core.Domain.Tiers
{
    /// <summary>
    /// The materials that carry a tier, looked up by ItemKey. Anything made from them inherits
    /// their tier through its recipe (TierResolver); whatever neither lists nor derives is tier 0.
    /// </summary>
    public sealed class TierTable
    {
        private readonly ItemKey _key;
        private readonly Dictionary<string, int> _tiers = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly List<string> _entries = new List<string>();
        private readonly Dictionary<string, string> _aliasOf = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<KeyValuePair<string, string>> _collisions = new List<KeyValuePair<string, string>>();

        private TierTable(ItemKey key)
        {
            _key = key ?? throw new ArgumentNullException(nameof(key));
        }

        /// <summary>
        /// Pairs of (key, material) where a material gave the key of one listed before it; the
        /// first keeps its tier.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Collisions => _collisions;

        /// <summary>Each biome's materials by prefab name, with the drop of the boss that opens it.</summary>
        public static TierTable CreateDefault(ItemKey key)
        {
            TierTable table = new TierTable(key);
            table.Add(1, "HardAntler", "CopperOre", "Copper", "TinOre", "Tin", "Bronze", "TrollHide", "FineWood", "RoundLog");
            table.Add(2, "CryptKey", "IronScrap", "Iron", "Chain", "ElderBark", "WitheredBone", "Ooze", "Guck");
            table.Add(3, "Wishbone", "SilverOre", "Silver", "WolfPelt", "WolfFang", "Obsidian", "Crystal", "FreezeGland", "JuteRed");
            table.Add(4, "DragonTear", "BlackMetalScrap", "BlackMetal", "LinenThread", "Flax", "Barley", "Needle", "LoxPelt");
            table.Add(5, "YagluthDrop", "Eitr", "BlackCore", "Sap", "Softtissue", "YggdrasilWood", "Carapace", "Mandible",
                "ScaleHide", "BlackMarble", "JuteBlue");
            table.Add(6, "QueenDrop", "FlametalOreNew", "FlametalNew", "AskHide", "CharredBone", "CelestialFeather",
                "Grausten", "MoltenCore");
            return table;
        }

        public bool TryGetTier(string itemName, out int tier)
        {
            return _tiers.TryGetValue(_key.Normalize(itemName), out tier);
        }

        /// <summary>
        /// The materials whose key (or alias) is not among the game's item keys: a typo, or an item
        /// the game no longer has.
        /// </summary>
        public IReadOnlyList<string> MissingFrom(ISet<string> gameItemKeys)
        {
            List<string> missing = new List<string>();
            foreach (string entry in _entries)
            {
                string key = _key.Normalize(entry);
                if (gameItemKeys != null &&
                    (gameItemKeys.Contains(key) || (_aliasOf.TryGetValue(key, out string alias) && gameItemKeys.Contains(alias))))
                {
                    continue;
                }

                missing.Add(entry);
            }

            return missing;
        }

        /// <summary>
        /// Gives a listed material's tier to the item the game really names it by. False when the
        /// material is not listed or the name already has a tier.
        /// </summary>
        public bool AddAlias(string entry, string itemName)
        {
            string entryKey = _key.Normalize(entry);
            string aliasKey = _key.Normalize(itemName);
            if (aliasKey.Length == 0 || !_tiers.TryGetValue(entryKey, out int tier) || _tiers.ContainsKey(aliasKey))
            {
                return false;
            }

            _tiers.Add(aliasKey, tier);
            _aliasOf[entryKey] = aliasKey;
            return true;
        }

        private void Add(int tier, params string[] materials)
        {
            foreach (string material in materials)
            {
                string key = _key.Normalize(material);
                if (_tiers.ContainsKey(key))
                {
                    _collisions.Add(new KeyValuePair<string, string>(key, material));
                    continue;
                }

                _tiers.Add(key, tier);
                _entries.Add(material);
            }
        }
    }
}
