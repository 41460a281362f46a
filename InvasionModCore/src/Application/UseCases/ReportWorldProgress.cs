/*
 * Logs how the current world's progression was measured. Execute reads the tier from the progress
 * source, asks the calculator which bosses count as defeated in the recorded defeats, and logs
 * both. It then asks the same calculator, with the same defeats, which bosses the game publishes
 * no key for, and warns only if there are any. Join turns a boss list into a comma-separated line
 * of prefabs.
 */
using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.World;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Avisa por consola en que estado esta la medida del mundo que el jugador acaba de
    /// obtener: que jefes cuentan como derrotados y para cuales el juego no publica clave,
    /// asi que solo el mod puede saber si cayeron.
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

        /// <summary>
        /// The day is only inserted into the message text; it is never parsed or checked.
        /// </summary>
        public void Execute(string day)
        {
            var tier = _progress.ReadTier();
            var defeated = _calculator.Defeated(_defeats);

            _log.Info($"WorldGate: dia {day}, rango {TierScale.Name(tier)} ({tier}). Jefes derrotados: {(defeated.Count == 0 ? "ninguno" : Join(defeated))}");

            var unreadable = _calculator.UnreadableByGame(_defeats);
            // With no unreadable bosses the call ends after the info line, so the warning appears
            // only when at least one boss lacks a game key.
            if (unreadable.Count == 0)
            {
                return;
            }

            _log.Warning($"WorldGate: el juego no publica clave para {Join(unreadable)}, asi que solo el mod puede saber si estan derrotados. Si el mundo se abrio antes de instalar el mod, esas muertes no se ven y el rango queda mas bajo de lo real (no mas alto).");
        }

        /// <summary>
        /// Join keeps the list's order. An empty list gives an empty string, which is why the info
        /// line writes "ninguno" instead.
        /// </summary>
        private static string Join(System.Collections.Generic.List<BossProgress> bosses)
        {
            var prefabs = new string[bosses.Count];
            for (var i = 0; i < bosses.Count; i++)
            {
                prefabs[i] = bosses[i].Prefab;
            }

            return string.Join(", ", prefabs);
        }
    }
}
