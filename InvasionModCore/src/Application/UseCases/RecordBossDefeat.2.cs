using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.World;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Anota que se derrotó un jefe de la tabla del mod e invalida el
    /// progreso del mundo guardado en caché.
    /// </summary>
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

        /// <summary>
        /// False si el prefab no es un jefe de la tabla.
        /// </summary>
        public bool Execute(string prefab)
        {
            // A prefab that is unknown to the table is logged and returns false, and nothing is
            // recorded.
            var boss = _calculator.FindByPrefab(prefab);
            if (boss == null)
            {
                // No está en la tabla: no cuenta para subir de tope.
                _log.Warning("WorldGate: el jefe '" + prefab + "' murio pero no esta en la "
                    + "tabla de jefes, asi que no se puede contarlo como progreso. "
                    + "Agregalo a BossTable.CreateDefault().");
                return false;
            }

            _defeats.Record(boss);
            // The cache is invalidated after recording, so the next read recomputes with this
            // defeat included.
            _cache.Invalidate();
            return true;
        }
    }
}
