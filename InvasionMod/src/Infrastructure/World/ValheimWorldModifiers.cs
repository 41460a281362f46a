/*
 * Reads and sets world modifiers as global keys through ZoneSystem, with every call doing nothing
 * or returning false while ZoneSystem is absent.
 */
using System;
using InvasionMod.Core.Domain.World;

namespace InvasionMod.Infrastructure.World
{
    /// <summary>Modificadores como global keys del mundo (se guardan en el mundo).</summary>
    internal sealed class ValheimWorldModifiers : IWorldModifiers
    {
        public bool IsActive(string modifier)
        {
            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null)
            {
                return false;
            }

            // Enum.TryParse is case-sensitive by default; a name matching no GlobalKeys member
            // returns false without a lookup.
            return Enum.TryParse(modifier, out GlobalKeys key) && zone.GetGlobalKey(key);
        }

        // Una marca propia, distinta de los modificadores: va por GetGlobalKey(string),
        // no por la sobrecarga del enum.
        public bool IsMarked(string key)
        {
            ZoneSystem zone = ZoneSystem.instance;
            return zone != null && zone.GetGlobalKey(key);
        }

        public void Mark(string key)
        {
            if (ZoneSystem.instance != null)
            {
                // With no ZoneSystem the mark is dropped without any error.
                ZoneSystem.instance.SetGlobalKey(key);
            }
        }
    }
}
