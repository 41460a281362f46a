using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.World;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Apunta un jefe derrotado en el mundo en el que estamos y avisa que el conteo cambio.
    /// </summary>
    /// <remarks>
    /// Eso ultimo no es un detalle: "defeated - progress" de la tabla del informe solo refleja
    /// el mundo si sus tres jefes ya estan anotados, y las muertes que entraron por la red no
    /// tocan la clave del juego. Sin el invalidado, traer el Yagluth por una aparicion dejaba
    /// el panel en su valor de cuando se abrio.
    /// </remarks>
    public sealed class RecordBossDefeat
    {
        private readonly WorldTierCalculator _calculator;
        private readonly IWorldDefeats _defeats;
        private readonly IWorldProgressCache _cache;
        private readonly IModLogger _log;

        public RecordBossDefeat(
            WorldTierCalculator calculator,
            IWorldDefeats defeats,
            IWorldProgressCache cache,
            IModLogger log)
        {
            _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
            _defeats = defeats ?? throw new ArgumentNullException(nameof(defeats));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <returns>False si el prefab no es un jefe que el mod sepa medir.</returns>
        public bool Execute(string prefab)
        {
            // Prefabs missing from the calculator's table are logged and not recorded, so only
            // listed bosses count toward progress.
            var boss = _calculator.FindByPrefab(prefab);
            if (boss == null)
            {
                _log.Warning($"WorldGate: el jefe '{prefab}' murio pero no esta en la tabla de jefes, asi que no se puede contarlo como progreso. Agregalo a BossTable.CreateDefault().");
                return false;
            }

            _defeats.Record(boss);
            // Invalidated after every recorded defeat, so the next progress read recomputes and
            // does not return the value cached before this kill.
            _cache.Invalidate();
            return true;
        }
    }
}
