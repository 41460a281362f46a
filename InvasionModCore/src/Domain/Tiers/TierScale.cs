namespace InvasionMod.Core.Domain.Tiers
{
    /// <summary>
    /// The progression tiers, one per biome: 0 is the Meadows, each defeated boss opens the next.
    /// </summary>
    public static class TierScale
    {
        public const int Min = 0;
        public const int Max = 7;

        private static readonly string[] Names =
        {
            "Meadows", "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "Deep North"
        };

        public static bool IsValid(int tier)
        {
            return tier >= Min && tier <= Max;
        }

        public static int Clamp(int tier)
        {
            return tier < Min ? Min : tier > Max ? Max : tier;
        }

        /// <summary>The biome's name, or "?" for a tier off the scale.</summary>
        public static string Name(int tier)
        {
            return IsValid(tier) ? Names[tier] : "?";
        }
    }
}
