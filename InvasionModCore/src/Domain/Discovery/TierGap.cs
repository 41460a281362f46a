// Whether the character and the world are in the same range. The range is not decoration: a veteran creates a character at the number a novice won, and what separates the two is the gear more than who is at the controls. One step between neighbouring ranks is tolerated, which is the distance the character actually moves as it progresses.

using InvasionMod.Core.Domain.Tiers;

namespace InvasionMod.Core.Domain.Discovery
{
    public static class TierGap
    {
        // The same distance the world filter tolerates: characters move one rank at a time, so the range had to be wider than that or no character would ever reach its own list.
        public const int MaxDifference = 1;

        /// <summary>
        /// A description good for a list row, positive only when the world is the interesting part (ahead of the character, or the character dressed for an easier one). Null when the range is the same. No character yet returns null too: the row explains it, the button is what refuses.
        /// </summary>
        public static string Describe(int homeTier, int worldTier)
        {
            // An invalid rank on either side produces no description. So does an equal rank.
            if (!TierScale.IsValid(homeTier) || !TierScale.IsValid(worldTier) || homeTier == worldTier)
            {
                return null;
            }

            // This branch includes equal ranks only in form, because equality already returned
            // null above.
            if (worldTier >= homeTier)
            {
                return "is further ahead than your character (" + TierScale.Name(homeTier) + ")";
            }

            return "you enter with gear of rank " + TierScale.Name(worldTier);
        }

        /// <summary>
        /// Why entering is blocked, or null when it is allowed.
        /// </summary>
        public static string BlockReason(int homeTier, int worldTier)
        {
            // Without a valid character rank this check never blocks. Refusing in that case is
            // left to whoever calls it.
            if (!TierScale.IsValid(homeTier))
            {
                return null;
            }

            // A world that published no valid rank is blocked. It is not assumed to be in range.
            if (!TierScale.IsValid(worldTier))
            {
                return "did not publish its rank, so there is no way to know whether your character is in its range.";
            }

            // With home 3, world 4 gives a gap of -1 and is allowed. World 5 gives -2 and is
            // blocked, in either direction.
            int gap = homeTier - worldTier;
            if (gap <= MaxDifference && gap >= -MaxDifference)
            {
                return null;
            }

            return "your character is " + TierScale.Name(homeTier) + " and this world is " +
                   TierScale.Name(worldTier) + ": invaders must be within " +
                   MaxDifference.ToString() + " rank of the host.";
        }
    }
}
