/*
 * Reads and records boss defeats as ZoneSystem global keys. IsDefeated accepts either the boss's
 * vanilla key or the key the mod sets, named by BossTable from the prefab. Record only ever sets
 * the mod key and logs the first time a boss gets it. Both calls do nothing, or answer false, on a
 * null boss or with no ZoneSystem.
 */
using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.World;

namespace InvasionMod.Infrastructure.World
{
    /// <summary>
    /// Lee y anota los jefes derrotados en el ZoneSystem del mundo -- las global keys.</summary>
    public sealed class WorldDefeats : IWorldDefeats
    {
        /// <summary>Jefes vanilla con su global key por nombre; el resto llevan la del mod.</summary>
        private static readonly Dictionary<string, GlobalKeys> VanillaKeys =
            new Dictionary<string, GlobalKeys>(StringComparer.Ordinal)
            {
                { "defeated_eikthyr", GlobalKeys.defeated_eikthyr },
                { "defeated_bonemass", GlobalKeys.defeated_bonemass },
                { "defeated_gdking", GlobalKeys.defeated_gdking },
                { "defeated_dragon", GlobalKeys.defeated_dragon },
                { "defeated_goblinking", GlobalKeys.defeated_goblinking },
            };

        private readonly IModLogger _log;

        public WorldDefeats(IModLogger log)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public bool IsDefeated(BossProgress boss)
        {
            if (boss == null)
            {
                // A null boss counts as not defeated.
                return false;
            }

            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null)
            {
                return false;
            }

            // Los dos canales: primero la clave vanilla, luego la que anota el mod.
            if (boss.VanillaKey != null)
            {
                // Example: "defeated_dragon" is found in the table and checked as the enum key; a
                // name missing from the table is checked as a plain string.
                var defeated = VanillaKeys.TryGetValue(boss.VanillaKey, out GlobalKeys key)
                    ? zone.GetGlobalKey(key)
                    : zone.GetGlobalKey(boss.VanillaKey);
                if (defeated)
                {
                    return true;
                }
            }

            // A boss without a vanilla key is judged only by this mod key.
            return zone.GetGlobalKey(BossTable.ModKeyName(boss.Prefab));
        }

        public void Record(BossProgress boss)
        {
            if (boss == null || ZoneSystem.instance == null)
            {
                return;
            }

            var zone = ZoneSystem.instance;
            var modKey = BossTable.ModKeyName(boss.Prefab);
            // The log fires only the first time, while the key is still set on every call.
            if (!zone.GetGlobalKey(modKey))
            {
                _log.Info(
                    "WorldGate: jefe registrado por el mod: " + boss.Prefab
                    + " -> " + TierScale.Name(boss.Tier) + " (" + modKey + ")");
            }
            ZoneSystem.instance.SetGlobalKey(modKey);
        }
    }
}
