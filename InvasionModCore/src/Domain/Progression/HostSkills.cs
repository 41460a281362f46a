using System;
using System.Collections.Generic;

namespace InvasionMod.Core.Domain.Progression
{
    /// <summary>
    /// Niveles de habilidad DEL HOST congelados al entrar al mundo.
    ///
    /// Para un invasor, los niveles de habilidad son un poder que no se
    /// puede limitar con un item: suben solos usando el skill. Esta clase
    /// pone un tope a cada habilidad segun el nivel del host.
    ///
    /// Los invasores quedan frenados en DefaultMargin puntos de ventaja:
    /// en un host de nivel 10, hasta 20.
    /// </summary>
    public sealed class HostSkills
    {
        /// <summary>Puntos de habilidad que el invasor puede adelantar al
        /// host sin quedar frenado; valor por defecto.</summary>
        public const int DefaultMargin = 10;

        /// <summary>Techo de las habilidades de Valheim.</summary>
        public const float MaxLevel = 100f;

        private readonly Dictionary<int, float> _levels;

        public HostSkills(IEnumerable<KeyValuePair<int, float>> levels, int margin)
        {
            // A copy is taken, so later changes to the caller's sequence do not move the caps. A
            // repeated skill key keeps the last value seen.
            _levels = new Dictionary<int, float>();
            if (levels != null)
                foreach (var pair in levels)
                    _levels[pair.Key] = pair.Value;
            // The margin is clamped to 0..100, so a negative margin can never lower the cap below
            // the host's level, and a margin over 100 adds nothing beyond MaxLevel.
            Margin = Math.Max(0, Math.Min(100, margin));
        }

        public int Margin { get; }

        public IReadOnlyDictionary<int, float> Levels => _levels;

        /// <summary>Nivel del host en una habilidad; 0 si la desconoce.</summary>
        public float HostLevel(int skill)
        {
            float level;
            // A skill the host never trained counts as 0, so the invader is held to Margin alone
            // in that skill.
            return _levels.TryGetValue(skill, out level) ? level : 0f;
        }

        /// <summary>Maximo que el invasor puede alcanzar en esa habilidad en
        /// este mundo.</summary>
        public float CapFor(int skill)
        {
            // Example: host level 95 with margin 10 gives 105, which is cut to MaxLevel 100. Host
            // level 10 with margin 10 gives 20.
            var cap = HostLevel(skill) + Margin;
            return cap > MaxLevel ? MaxLevel : cap;
        }

        /// <summary>Recorta un nivel al tope de la habilidad en este
        /// mundo.</summary>
        public float Cap(int skill, float level)
        {
            var cap = CapFor(skill);
            // Only lowers a level. A level already under the cap is returned unchanged, so this
            // never raises a skill.
            return level > cap ? cap : level;
        }

        /// <summary>Sin datos del host: todas sus habilidades cuentan como 0
        /// y se aplica el margen por defecto.</summary>
        public static HostSkills Unknown { get; } = new HostSkills(null, DefaultMargin);
    }
}
