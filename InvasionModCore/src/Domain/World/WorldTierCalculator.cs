using System;
using System.Collections.Generic;
using InvasionMod.Core.Domain.Tiers;

namespace InvasionMod.Core.Domain.World
{
    /// <summary>
    /// A world's tier is the highest tier among its defeated bosses: 0 while none has fallen.
    /// </summary>
    public sealed class WorldTierCalculator
    {
        private readonly BossTable _table;

        public WorldTierCalculator(BossTable table)
        {
            _table = table ?? throw new ArgumentNullException(nameof(table));
        }

        public BossProgress FindByPrefab(string prefab)
        {
            return _table.Find(prefab);
        }

        public int ComputeTier(IWorldDefeats defeats)
        {
            int tier = 0;
            foreach (BossProgress boss in Defeated(defeats))
            {
                tier = Math.Max(tier, boss.Tier);
            }

            return TierScale.Clamp(tier);
        }

        public List<BossProgress> Defeated(IWorldDefeats defeats)
        {
            List<BossProgress> defeated = new List<BossProgress>();
            foreach (BossProgress boss in _table.Bosses)
            {
                if (defeats != null && defeats.IsDefeated(boss))
                {
                    defeated.Add(boss);
                }
            }

            return defeated;
        }

        /// <summary>
        /// Bosses the game keeps no key for and the mod has not seen die: if they fell before the
        /// mod was installed, nothing tells.
        /// </summary>
        public List<BossProgress> UnreadableByGame(IWorldDefeats defeats)
        {
            List<BossProgress> unreadable = new List<BossProgress>();
            foreach (BossProgress boss in _table.Bosses)
            {
                if (boss.VanillaKey == null && (defeats == null || !defeats.IsDefeated(boss)))
                {
                    unreadable.Add(boss);
                }
            }

            return unreadable;
        }
    }
}
