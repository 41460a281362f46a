using InvasionMod.Core.Domain.Tiers;

namespace InvasionMod.Core.Domain.Rewards
{
    /// <summary>
    /// The victory idol: a trophy of the invaded world's biome, one of two kinds. A tier with no
    /// creatures of its own (the Deep North) gives the highest biome's.
    /// </summary>
    public static class IdolTable
    {
        private static readonly string[,] Prefabs =
        {
            { "TrophyBoar", "TrophyDeer" },
            { "TrophyGreydwarfBrute", "TrophyFrostTroll" },
            { "TrophyDraugr", "TrophyBlob" },
            { "TrophyWolf", "TrophyHatchling" },
            { "TrophyGoblin", "TrophyLox" },
            { "TrophySeeker", "TrophyGjall" },
            { "TrophyCharredMelee", "TrophyAsksvin" },
        };

        private static readonly string[,] Names =
        {
            { "Boar trophy", "Deer trophy" },
            { "Greydwarf brute trophy", "Troll trophy" },
            { "Draugr trophy", "Blob trophy" },
            { "Wolf trophy", "Drake trophy" },
            { "Fuling trophy", "Lox trophy" },
            { "Seeker trophy", "Gjall trophy" },
            { "Charred warrior trophy", "Asksvin trophy" },
        };

        public static string Prefab(int tier, bool second)
        {
            return Prefabs[Row(tier), second ? 1 : 0];
        }

        public static string DisplayName(int tier, bool second)
        {
            return Names[Row(tier), second ? 1 : 0];
        }

        private static int Row(int tier)
        {
            return System.Math.Min(TierScale.Clamp(tier), Prefabs.GetLength(0) - 1);
        }
    }
}
