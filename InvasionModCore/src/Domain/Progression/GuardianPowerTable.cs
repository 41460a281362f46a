using System;
using System.Collections.Generic;

namespace InvasionMod.Core.Domain.Progression
{
    /// <summary>
    /// A boss's guardian power belongs to the tier its defeat opens: a visitor may use it only in a
    /// world that has reached that tier.
    /// </summary>
    public static class GuardianPowerTable
    {
        /// <summary>By the name the player's selected power carries.</summary>
        private static readonly Dictionary<string, int> Tiers = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "GP_Eikthyr", 1 },
            { "GP_TheElder", 2 },
            { "GP_Bonemass", 3 },
            { "GP_Moder", 4 },
            { "GP_Yagluth", 5 },
            { "GP_Queen", 6 },
            { "GP_Fader", 7 },
        };

        /// <summary>A power the table does not know is allowed.</summary>
        public static bool Allows(string powerName, int worldTier)
        {
            return string.IsNullOrEmpty(powerName) || !Tiers.TryGetValue(powerName, out int tier) || tier <= worldTier;
        }
    }
}
