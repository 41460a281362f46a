// PvP-random also chooses through the search, because another person's world is never opened without a search: the result is picked at random, and the same world is not picked twice in a row.

using System;
using System.Collections.Generic;

namespace InvasionMod.Core.Domain.Discovery
{
    public static class RandomWorldPick
    {
        /// <summary>
        /// Returns null when no listing is compatible. A lastOwner of 0 means no previous pick, so
        /// every compatible world is eligible.
        /// </summary>
        public static WorldListing Choose(IReadOnlyList<WorldListing> results, ulong lastOwner, Func<double> random)
        {
            if (random == null)
            {
                throw new ArgumentNullException("random");
            }

            List<WorldListing> compatible = new List<WorldListing>();
            List<WorldListing> different = new List<WorldListing>();
            if (results != null)
            {
                foreach (WorldListing listing in results)
                {
                    if (listing == null || !listing.Compatible)
                    {
                        continue;
                    }

                    compatible.Add(listing);
                    // Listings owned by the last owner are still kept in compatible. They are used
                    // only when that owner holds every compatible world.
                    if (lastOwner == 0 || listing.OwnerId != lastOwner)
                    {
                        different.Add(listing);
                    }
                }
            }

            // The last owner's world is avoided when there is any alternative. It is repeated only
            // when it is the only choice.
            List<WorldListing> pool = different.Count > 0 ? different : compatible;
            if (pool.Count == 0)
            {
                return null;
            }

            // random is expected to return values in [0, 1). For example, 0.5 with 3 worlds gives
            // index 1. The clamp keeps 1.0 or a negative value inside the pool.
            int index = (int)(random() * pool.Count);
            return pool[Math.Min(Math.Max(index, 0), pool.Count - 1)];
        }
    }
}
