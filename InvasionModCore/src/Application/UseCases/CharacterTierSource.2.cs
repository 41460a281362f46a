using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Tiers;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Tier del jugador local segun los items que conoce (<see cref="IKnownItems"/>): el mayor tier
    /// entre ellos. El cache depende de la cuenta de items: solo se recalcula cuando cambia.
    /// </summary>
    public sealed class CharacterTierSource : IWorldProgressSource
    {
        private readonly IKnownItems _known;
        private readonly ProgressionGate _gate;
        /// <summary>
        /// -1 can never equal a real item count, so it forces the next ReadTier to recalculate.
        /// </summary>
        private int _cachedCount = -1;
        private int _cachedTier;

        public CharacterTierSource(IKnownItems known, ProgressionGate gate)
        {
            _known = known ?? throw new ArgumentNullException(nameof(known));
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        }

        /// <inheritdoc />
        public int ReadTier()
        {
            // With no local player the tier reads 0 and the cache is dropped, so a later player is
            // scanned fresh.
            if (!_known.HasLocalPlayer) { _cachedCount = -1; return 0; }
            int count = _known.Count;
            // The cache is keyed on the count alone. A change in the items that keeps the count
            // the same goes unseen until Invalidate is called.
            if (count == _cachedCount) return _cachedTier;
            int best = 0;
            // The scan stops early once best reaches 7.
            for (int i = 0; i < count && best < 7; i++)
            {
                string item = _known.Get(i);
                if (string.IsNullOrEmpty(item)) continue;
                int t = _gate.TierOf(item);
                if (t > best) best = t;
            }
            _cachedCount = count;
            // The result is clamped to the tier scale, so an out-of-range tier from the gate never
            // leaves this method.
            _cachedTier = TierScale.Clamp(best);
            return _cachedTier;
        }

        /// <inheritdoc />
        public void Invalidate()
        {
            _cachedCount = -1;
        }
    }
}
