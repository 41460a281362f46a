using System;

namespace InvasionMod.Core.Domain.Visit
{
    /// <summary>
    /// How strongly the invaded world looks invaded: eases toward 1 while the invasion lasts and
    /// back to 0 after it, so the red sky and fog never jump.
    /// </summary>
    public sealed class InvasionAtmosphere
    {
        /// <summary>Seconds to go from none to full, and back.</summary>
        public const float FadeSeconds = 4f;

        /// <summary>0..1.</summary>
        public float Intensity { get; private set; }

        public void Tick(bool active, float dt)
        {
            float step = Math.Max(0f, dt) / FadeSeconds;
            Intensity = active ? Math.Min(1f, Intensity + step) : Math.Max(0f, Intensity - step);
        }
    }

    /// <summary>
    /// The invader's effects, decided from the world clock so every machine shows the same thing at
    /// the same moment.
    /// </summary>
    public static class InvasionFxRules
    {
        /// <summary>The beacon is lit for the first BeaconLitSeconds of every BeaconPeriod.</summary>
        public const double BeaconPeriod = 6.0;
        public const double BeaconLitSeconds = 3.0;

        /// <summary>How long after arriving an invader still gets the arrival effects.</summary>
        public const double FreshArrivalSeconds = 10.0;

        /// <summary>Each won invasion in a row adds this much, up to MaxStreakIntensity.</summary>
        public const float StreakStep = 0.25f;
        public const float MaxStreakIntensity = 2f;

        public static bool IsBeaconLit(double worldTime)
        {
            double phase = worldTime % BeaconPeriod;
            if (phase < 0)
            {
                phase += BeaconPeriod;
            }

            return phase < BeaconLitSeconds;
        }

        /// <summary>1 without a streak, growing with it; never below 1.</summary>
        public static float StreakIntensity(int streak)
        {
            return streak <= 0 ? 1f : Math.Min(MaxStreakIntensity, 1f + StreakStep * streak);
        }

        /// <summary>An arrival time of 0 or less means the invader was never stamped.</summary>
        public static bool IsFreshArrival(double worldTime, double arrivedAt)
        {
            double since = worldTime - arrivedAt;
            return arrivedAt > 0 && since >= 0 && since <= FreshArrivalSeconds;
        }
    }
}
