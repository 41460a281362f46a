/*
 * Supplies the world tier computed from defeated bosses and caches it until Invalidate.
 */
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.World;

namespace InvasionMod.Infrastructure.World
{
    /// <summary>
    /// El mundo como fuente del rango.
    ///
    /// El rango sale de los jefes derrotados; el valor se guarda y solo se
    /// vuelve a calcular tras Invalidate.</summary>
    public sealed class ValheimWorldProgressSource : IWorldProgressSource, IWorldProgressCache
    {
        private readonly WorldTierCalculator _calculator;
        private readonly IWorldDefeats _defeats;
        /// <summary>
        /// -1 means not computed; any tier of 0 or more is returned as-is.
        /// </summary>
        private int _cachedTier = -1;

        public ValheimWorldProgressSource(
            WorldTierCalculator calculator,
            IWorldDefeats defeats)
        {
            _calculator = calculator;
            _defeats = defeats;
        }

        public int ReadTier()
        {
            if (_cachedTier >= 0)
            {
                return _cachedTier;
            }

            if (ZoneSystem.instance == null)
            {
                // This 0 is cached like any other tier, so it is kept until Invalidate.
                _cachedTier = 0;
                return _cachedTier;
            }

            // Computed once from the defeats source and reused by later reads.
            _cachedTier = _calculator.ComputeTier(_defeats);
            return _cachedTier;
        }

        public void Invalidate()
        {
            _cachedTier = -1;
        }
    }
}
