using System;
using System.Collections.Generic;

namespace InvasionMod.Core.Domain.World
{
    /// <summary>
    /// One boss and the world tier its defeat opens. VanillaKey is the game's global key for the
    /// defeat, or null when the game sets none and only the mod's own key records it.
    /// </summary>
    public sealed class BossProgress
    {
        public BossProgress(string prefab, int tier, string vanillaKey)
        {
            Prefab = prefab;
            Tier = tier;
            VanillaKey = vanillaKey;
        }

        /// <summary>The boss's prefab name, as the game names the dead character.</summary>
        public string Prefab { get; }

        public int Tier { get; }

        public string VanillaKey { get; }
    }

    /// <summary>The bosses that measure a world's progress, in the game's order.</summary>
    public sealed class BossTable
    {
        private const string ModKeyPrefix = "invasionmod_defeated_";

        private readonly List<BossProgress> _bosses;

        private BossTable(List<BossProgress> bosses)
        {
            _bosses = bosses;
        }

        public IReadOnlyList<BossProgress> Bosses => _bosses;

        /// <summary>
        /// Each boss opens the next biome: Eikthyr the Black Forest's metals, the Elder the Swamp,
        /// Bonemass the Mountain, Moder the Plains, Yagluth the Mistlands, the Queen the Ashlands,
        /// the Fader the Deep North. The game keeps a key for the first five; the Queen and the Fader
        /// are known by the mod's own key alone.
        /// </summary>
        public static BossTable CreateDefault()
        {
            return new BossTable(new List<BossProgress>
            {
                new BossProgress("Eikthyr", 1, "defeated_eikthyr"),
                new BossProgress("gd_king", 2, "defeated_gdking"),
                new BossProgress("Bonemass", 3, "defeated_bonemass"),
                new BossProgress("Dragon", 4, "defeated_dragon"),
                new BossProgress("GoblinKing", 5, "defeated_goblinking"),
                new BossProgress("SeekerQueen", 6, null),
                new BossProgress("Fader", 7, null),
            });
        }

        /// <summary>The mod's own global key for a boss's defeat, written beside the game's.</summary>
        public static string ModKeyName(string prefab)
        {
            return ModKeyPrefix + (prefab ?? string.Empty).ToLowerInvariant();
        }

        /// <summary>Null when the prefab is no boss of the table.</summary>
        public BossProgress Find(string prefab)
        {
            foreach (BossProgress boss in _bosses)
            {
                if (string.Equals(boss.Prefab, prefab, StringComparison.Ordinal))
                {
                    return boss;
                }
            }

            return null;
        }
    }
}
