/*
 * Reads and sets world-wide global keys through the game's ZoneSystem; while no world is loaded,
 * the reads return false and Mark does nothing.
 */
using InvasionMod.Core.Domain.World;
using System;

namespace InvasionMod.Infrastructure.World
{
    internal sealed class ValheimWorldModifiers : IWorldModifiers
    {
        public bool IsActive(string modifier)
        {
            ZoneSystem zones = ZoneSystem.instance;
            // A modifier name that is not a GlobalKeys member counts as inactive instead of
            // throwing, whereas IsMarked looks keys up by raw string.
            return zones != null && Enum.TryParse<GlobalKeys>(modifier, out GlobalKeys key) && zones.GetGlobalKey(key);
        }

        public bool IsMarked(string key)
        {
            ZoneSystem zones = ZoneSystem.instance;
            return zones != null && zones.GetGlobalKey(key);
        }

        public void Mark(string key)
        {
            if (ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(key);
        }
    }
}
