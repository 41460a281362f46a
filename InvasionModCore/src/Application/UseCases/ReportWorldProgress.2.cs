/*
 * Writes a log line for the given day text with the world's tier from the progress source and the
 * bosses the calculator counts as defeated from the recorded defeats. It then asks the calculator
 * which of those bosses the game cannot report. If there are any, it adds a warning; if none, only
 * the info line is written.
 */
using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.World;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Cruza el día y el rango del mundo con los jefes derrotados según la
    /// tabla del mod, y lo deja en el log.
    /// </summary>
    public sealed class ReportWorldProgress
    {
        private readonly WorldTierCalculator _calculator;
        private readonly IWorldDefeats _defeats;
        private readonly IWorldProgressSource _progress;
        private readonly IModLogger _log;

        public ReportWorldProgress(
            WorldTierCalculator calculator,
            IWorldDefeats defeats,
            IWorldProgressSource progress,
            IModLogger log)
        {
            _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
            _defeats = defeats ?? throw new ArgumentNullException(nameof(defeats));
            _progress = progress ?? throw new ArgumentNullException(nameof(progress));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public void Execute(string day)
        {
            var tier = _progress.ReadTier();
            var bosses = _calculator.Defeated(_defeats);

            // An empty defeat list prints "ninguno" rather than an empty join.
            _log.Info("WorldGate: dia " + day + ", rango " + TierScale.Name(tier)
                + " (" + tier + "). Jefes derrotados: "
                + (bosses.Count == 0 ? "ninguno" : Join(bosses)));

            // Jefes cuya muerte el juego no publica: solo el mod puede saberla.
            var unreadable = _calculator.UnreadableByGame(_defeats);
            if (unreadable.Count == 0) return;

            _log.Warning("WorldGate: el juego no publica clave para " + Join(unreadable)
                + ", asi que solo el mod puede saber si estan derrotados."
                + " Si el mundo se abrio antes de instalar el mod, esas muertes"
                + " no se ven y el rango queda mas bajo de lo real (no mas alto).");
        }

        /// <summary>
        /// Joins the prefab names with a comma and a space, so bosses with prefabs A and B give "A,
        /// B". An empty list gives an empty string, but Execute never calls this with an empty
        /// list.
        /// </summary>
        private static string Join(List<BossProgress> bosses)
        {
            var names = new string[bosses.Count];
            for (var i = 0; i < bosses.Count; i++) names[i] = bosses[i].Prefab;
            return string.Join(", ", names);
        }
    }
}
