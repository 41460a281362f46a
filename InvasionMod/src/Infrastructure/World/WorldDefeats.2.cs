/*
 * Decides whether a boss from BossTable counts as defeated in the current world, and records
 * defeats on the mod's side, both through the game's global keys. A boss counts when its vanilla
 * key is set or when the mod's own key for its prefab is set; Record writes only the mod key and
 * never touches vanilla keys. With no world loaded, IsDefeated answers false and Record does
 * nothing.
 */
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.World;
using System;
using System.Collections.Generic;

namespace InvasionMod.Infrastructure.World
{
    public sealed class WorldDefeats : IWorldDefeats
    {
        // Jefes vanilla -> su global key del juego.
        private static readonly Dictionary<string, GlobalKeys> VanillaKeys = new Dictionary<string, GlobalKeys>(StringComparer.Ordinal)
        {
            { "defeated_eikthyr", GlobalKeys.defeated_eikthyr },
            { "defeated_bonemass", GlobalKeys.defeated_bonemass },
            { "defeated_gdking", GlobalKeys.defeated_gdking },
            { "defeated_dragon", GlobalKeys.defeated_dragon },
            { "defeated_goblinking", GlobalKeys.defeated_goblinking }
        };

        private readonly IModLogger _log;

        public WorldDefeats(IModLogger log)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public bool IsDefeated(BossProgress boss)
        {
            if (boss == null) return false;

            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return false;

            if (boss.VanillaKey != null)
            {
                // Known vanilla names use the enum overload of GetGlobalKey; any other non-null
                // VanillaKey is tried as a raw string key.
                bool vanilla = VanillaKeys.TryGetValue(boss.VanillaKey, out GlobalKeys key) ? zones.GetGlobalKey(key) : zones.GetGlobalKey(boss.VanillaKey);
                if (vanilla) return true;
            }

            // Reached when there is no vanilla key or it is unset, so a defeat recorded by the mod
            // alone is still enough.
            return zones.GetGlobalKey(BossTable.ModKeyName(boss.Prefab));
        }

        public void Record(BossProgress boss)
        {
            if (boss == null || ZoneSystem.instance == null) return;
            // The same ModKeyName derivation as in IsDefeated, so a recorded boss is found on the
            // next check.
            string key = BossTable.ModKeyName(boss.Prefab);

            // Se avisa solo la primera vez.
            if (!ZoneSystem.instance.GetGlobalKey(key)) _log.Info("WorldGate: jefe registrado por el mod: " + boss.Prefab + " -> " + TierScale.Name(boss.Tier) + " (" + key + ")");
            ZoneSystem.instance.SetGlobalKey(key);
        }
    }
}
