using InvasionMod.Core.Domain.Tiers;

namespace InvasionMod.Core.Domain.Progression
{
    /// <summary>
    /// Regla de negocio: un item no puede superar el tier del mundo.
    ///
    /// Pura: no sabe de Harmony ni del juego. Recibe una fuente de tier y
    /// devuelve si un item esta permitido. Eso la hace trivial de probar.
    /// </summary>
    public sealed class ProgressionGate
    {
        /// <summary>El techo que impone el mod.</summary>
        public static int HighestAllowed => TierScale.Max;

        /// <summary>
        /// Not checked for null here; every TierOf call goes through it.
        /// </summary>
        private readonly ITierResolver _tiers;

        public ProgressionGate(ITierResolver tiers)
        {
            _tiers = tiers;
        }

        /// <summary>Tier efectivo de un item de construccion (calidad 1).</summary>
        public int TierOf(string itemName)
        {
            // Same as TierOf(itemName, 1): quality 1 is at or below FreeQuality, so it adds no
            // tier.
            return _tiers.Resolve(itemName);
        }

        /// <summary>Tier efectivo de un item equipado segun su calidad:
        /// cada nivel de calidad por encima de <see cref="FreeQuality"/>
        /// sube un tier.</summary>
        public int TierOf(string itemName, int quality)
        {
            return WithQuality(_tiers.Resolve(itemName), quality);
        }

        /// <summary>Tier efectivo de un item segun su calidad: cada nivel de
        /// calidad mas alla del <see cref="FreeQuality"/> gratis equivale a
        /// un escalon entero de progresion.</summary>
        public static int WithQuality(int itemTier, int quality)
        {
            // Qualities 1 and 2 add nothing. Example: a tier 3 item at quality 4 counts as 3 + 2 =
            // 5 before clamping.
            var extra = quality > FreeQuality ? quality - FreeQuality : 0;
            // Clamping keeps the result inside the tier scale, even when the quality is high.
            return TierScale.Clamp(itemTier + extra);
        }

        /// <summary>Cierto cuando el item, a calidad 1, supera el techo.</summary>
        public bool Exceeds(string itemName, int worldTier)
        {
            return Exceeds(itemName, 1, worldTier);
        }

        /// <summary>Cierto cuando el item supera el techo considerando su
        /// calidad.</summary>
        public bool Exceeds(string itemName, int quality, int worldTier)
        {
            // Strictly greater: an item whose effective tier equals the world tier is allowed.
            return TierOf(itemName, quality) > worldTier;
        }

        /// <summary>Cierto cuando el item se puede construir o equipar en
        /// este mundo.</summary>
        public bool Allows(string itemName, int worldTier)
        {
            // Only looks at quality 1. An upgraded item can pass here and still exceed the cap
            // through the three-argument Exceeds.
            return !Exceeds(itemName, worldTier);
        }

        /// <summary>Calidad hasta la que un item no sube de tier.</summary>
        public const int FreeQuality = 2;
    }
}
