using System;
using System.Collections.Generic;
using InvasionMod.Core.Domain.Tiers;

namespace InvasionMod.Core.Domain.Discovery
{
    /// <summary>Regla del salto de invasion: que mundo entra.</summary>
    public static class RandomWorldPick
    {
        /// <summary>
        /// Se queda con los mundos donde el jugador puede entrar (pasaron las reglas de la
        /// lista) y de ahi al azar evitando repetir el ultimo dueño, salvo que sea el unico.
        /// </summary>
        public static WorldListing Choose(IReadOnlyList<WorldListing> results, ulong lastOwner, Func<double> random)
        {
            // Checked before looking at results, so a missing random source fails even when the
            // list is empty.
            if (random == null)
                throw new ArgumentNullException(nameof(random));

            var compatible = new List<WorldListing>();
            var fresh = new List<WorldListing>();
            foreach (var listing in results ?? Array.Empty<WorldListing>())
            {
                if (listing == null || !listing.Compatible)
                    continue;
                compatible.Add(listing);
                // A lastOwner of 0 means there is no previous owner, so every compatible world
                // counts as fresh.
                if (lastOwner == 0UL || listing.OwnerId != lastOwner)
                    fresh.Add(listing);
            }

            // Falls back to all compatible worlds only when every one belongs to the last owner.
            // Repeating that owner beats returning nothing.
            var pool = fresh.Count > 0 ? fresh : compatible;
            // Null when no world is compatible, including when results is null.
            if (pool.Count == 0)
                return null;

            // Expects random() to return a value in [0, 1). Example: 0.7 with 3 worlds gives index
            // 2.
            var index = (int)(random() * pool.Count);
            // Clamping keeps a random value of 1.0 or a negative value from indexing outside the
            // pool.
            return pool[Math.Min(Math.Max(index, 0), pool.Count - 1)];
        }
    }

    /// <summary>
    /// Reglas de rango para invadir: una banda de rango de 1 entre el personaje y el mundo.
    /// </summary>
    public static class TierGap
    {
        public const int MaxDifference = 1;

        /// <summary>Aviso para la fila cuando el rango del personaje y el del mundo difieren.
        /// Null si coinciden o si alguno de los dos no es valido.</summary>
        public static string Describe(int homeTier, int worldTier)
        {
            var inBand = TierScale.IsValid(homeTier) && TierScale.IsValid(worldTier);
            if (!inBand || homeTier == worldTier)
                return null;
            if (worldTier < homeTier)
                return $"you enter with gear of rank {TierScale.Name(worldTier)}";
            return $"is further ahead than your character ({TierScale.Name(homeTier)})";
        }

        /// <summary>
        /// Motivo por el que este personaje no puede invadir el mundo, o null si puede.
        /// </summary>
        public static string BlockReason(int homeTier, int worldTier)
        {
            // An invalid character rank does not block; only the world's rank must be known.
            if (!TierScale.IsValid(homeTier))
                return null;
            if (!TierScale.IsValid(worldTier))
                return "did not publish its rank, so there is no way to know whether your character is in its range.";

            var difference = homeTier - worldTier;
            // The band is inclusive on both sides: with MaxDifference 1, a rank 3 character may
            // enter worlds of rank 2, 3 and 4.
            if (difference <= MaxDifference && difference >= -MaxDifference)
                return null;

            return $"your character is {TierScale.Name(homeTier)} and this world is {TierScale.Name(worldTier)}: invaders must be within {MaxDifference} rank of the host.";
        }
    }
}
