/*
 * Throttles the host's equipment audit to at most one scan every Interval seconds, and only while
 * this machine hosts and at least one remote peer is connected. Each scan hands the current world
 * tier and the two per-peer callbacks to AuditVisitorEquipment and returns its result.
 */
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Auditing;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Auditoria periodica del host sobre el equipo de los invasores presentes,
    /// marcada por su propio reloj.
    /// </summary>
    public sealed class RunHostAudit
    {
        /// <summary>Tres segundos entre revisiones.</summary>
        public const float Interval = 3f;

        private readonly AuditVisitorEquipment _audit;
        private readonly ISessionContext _session;
        private readonly IWorldProgressSource _world;
        /// <summary>
        /// Per-peer callbacks passed straight to the audit; the audit decides how they are used.
        /// </summary>
        private readonly System.Func<long, AuditAction> _action;
        private readonly System.Func<long, bool> _ready;
        private readonly IClock _clock;
        /// <summary>
        /// Starts at 0, so the first eligible tick scans at once.
        /// </summary>
        private float _nextScan;

        public RunHostAudit(
            AuditVisitorEquipment audit,
            ISessionContext session,
            IWorldProgressSource world,
            System.Func<long, AuditAction> action,
            System.Func<long, bool> ready,
            IClock clock)
        {
            _audit = audit ?? throw new System.ArgumentNullException(nameof(audit));
            _session = session ?? throw new System.ArgumentNullException(nameof(session));
            _world = world ?? throw new System.ArgumentNullException(nameof(world));
            _action = action ?? throw new System.ArgumentNullException(nameof(action));
            _ready = ready ?? throw new System.ArgumentNullException(nameof(ready));
            _clock = clock ?? throw new System.ArgumentNullException(nameof(clock));
        }

        /// <summary>
        /// Hay que llamarlo en cada frame desde el hilo del juego. Barato cuando no
        /// toca o cuando el caso no aplica: no escanea si esta maquina no es el
        /// host o no hay nadie conectado. Devuelve -1 si no escaneó.
        /// </summary>
        public int Tick()
        {
            float now = _clock.Now;
            if (now < _nextScan) return -1;
            // The timer advances only on a real scan, so when a peer joins after a quiet period
            // the next tick scans immediately.
            if (!_session.IsHost || _session.RemotePeerCount == 0) return -1;

            // A scan at t=10 blocks the next one until t=13.
            _nextScan = now + Interval;
            return _audit.Execute(_world.ReadTier(), _action, _ready);
        }
    }
}
