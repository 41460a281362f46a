// The character's progression: the highest tier among what it knows, read fresh, because the same character reaches worlds at different moments of its own progression.

using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Tiers;

namespace InvasionMod.Core.Application.UseCases
{
    public sealed class CharacterTierSource : IWorldProgressSource
    {
        private readonly IKnownItems _known;
        private readonly ProgressionGate _gate;

        private int _cachedTier;
        /// <summary>
        /// -1 never equals a real count, so the next ReadTier always rescans.
        /// </summary>
        private int _cachedCount = -1;

        public CharacterTierSource(IKnownItems known, ProgressionGate gate)
        {
            _known = known ?? throw new ArgumentNullException("known");
            _gate = gate ?? throw new ArgumentNullException("gate");
        }

        public int ReadTier()
        {
            // With no local player the tier is 0, and the cache is dropped so a new character is
            // scanned fresh.
            if (!_known.HasLocalPlayer)
            {
                _cachedCount = -1;
                return 0;
            }

            // The list changes when the character learns, not every frame.
            int count = _known.Count;
            // The cache is keyed only by the number of known items. A change that keeps the count
            // the same needs Invalidate.
            if (count == _cachedCount)
            {
                return _cachedTier;
            }

            int tier = 0;
            // Scanning stops early once the tier reaches 7.
            for (int i = 0; i < count && tier < TierScale.Max; i++)
            {
                string itemName = _known.Get(i);
                if (string.IsNullOrEmpty(itemName))
                {
                    continue;
                }

                int itemTier = _gate.TierOf(itemName);
                if (itemTier > tier)
                {
                    tier = itemTier;
                }
            }

            _cachedCount = count;
            // The clamped value is what gets cached and returned, not the raw maximum.
            _cachedTier = TierScale.Clamp(tier);
            return _cachedTier;
        }

        /// <summary>
        /// To be called when the known list is known to have changed.
        /// </summary>
        public void Invalidate()
        {
            _cachedCount = -1;
        }
    }
}
