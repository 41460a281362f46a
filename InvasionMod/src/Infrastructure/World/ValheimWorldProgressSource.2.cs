/*
 * Caches the world tier that WorldTierCalculator derives from boss defeats and recomputes it only
 * after Invalidate resets the cache. Code that changes defeats has to call Invalidate, or ReadTier
 * keeps returning the old tier.
 */
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Application.UseCases;
using InvasionMod.Core.Domain.World;

namespace InvasionMod.Infrastructure.World
{
    public sealed class ValheimWorldProgressSource : IWorldProgressSource, IWorldProgressCache
    {
        private readonly IWorldDefeats _defeats;
        private readonly WorldTierCalculator _calculator;
        // -1 = sin calcular (0 es una respuesta posible en un mundo nuevo).
        private int _cachedTier = -1;

        public ValheimWorldProgressSource(WorldTierCalculator calculator, IWorldDefeats defeats)
        {
            _calculator = calculator;
            _defeats = defeats;
        }

        public int ReadTier()
        {
            if (_cachedTier >= 0) return _cachedTier;

            // Before a world loads, the tier is cached as 0, so a read made after loading still
            // returns 0 until Invalidate is called.
            if (ZoneSystem.instance == null)
            {
                // Todavia no cargo el mundo.
                _cachedTier = 0;
                return _cachedTier;
            }

            _cachedTier = _calculator.ComputeTier(_defeats);
            return _cachedTier;
        }

        /// <summary>
        /// Back to -1, so the next ReadTier recomputes from the current defeats.
        /// </summary>
        public void Invalidate()
        {
            _cachedTier = -1;
        }
    }
}
