namespace InvasionMod.Core.Domain.Rewards
{
    /// <summary>
    /// What slaying a player during an invasion pays, drawn by weight: mostly coins, sometimes
    /// arrows.
    /// </summary>
    public static class KillRewardTable
    {
        private static readonly string[] Prefabs = { "Coins", "ArrowWood", "ArrowFire" };
        private static readonly string[] Names = { "Coins", "Wood arrows", "Fire arrows" };

        /// <summary>Cumulative odds: below 0.5 coins, below 0.8 wood arrows, else fire arrows.</summary>
        private static readonly double[] Upto = { 0.5, 0.8, 1.0 };

        /// <summary>A roll in [0, 1) picks an index; anything out of range is held to the ends.</summary>
        public static int Pick(double roll01)
        {
            for (int i = 0; i < Upto.Length - 1; i++)
            {
                if (roll01 < Upto[i])
                {
                    return i;
                }
            }

            return Upto.Length - 1;
        }

        public static string Prefab(int pick)
        {
            return Prefabs[Clamp(pick)];
        }

        public static string DisplayName(int pick)
        {
            return Names[Clamp(pick)];
        }

        private static int Clamp(int pick)
        {
            return pick < 0 ? 0 : pick >= Prefabs.Length ? Prefabs.Length - 1 : pick;
        }
    }
}
