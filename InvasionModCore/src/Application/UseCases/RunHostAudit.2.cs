/*
 * Runs the visitor equipment audit at most once every Interval seconds. It runs only while this
 * peer is the host with at least one remote peer, and it passes the audit the world's current tier
 * and the action and readiness callbacks.
 */
using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Auditing;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    // The host's patrol over visitors. Called every frame by the adapter and rations itself
    // to once every few seconds.
    public sealed class RunHostAudit
    {
        public const float Interval = 3f;

        private readonly AuditVisitorEquipment _audit;
        private readonly ISessionContext _session;
        private readonly IWorldProgressSource _world;
        private readonly Func<long, AuditAction> _action;
        private readonly Func<long, bool> _ready;
        private readonly IClock _clock;
        private float _nextScan;

        public RunHostAudit(AuditVisitorEquipment audit, ISessionContext session, IWorldProgressSource world,
                            Func<long, AuditAction> action, Func<long, bool> ready, IClock clock)
        {
            _audit = audit ?? throw new ArgumentNullException("audit");
            _session = session ?? throw new ArgumentNullException("session");
            _world = world ?? throw new ArgumentNullException("world");
            _action = action ?? throw new ArgumentNullException("action");
            _ready = ready ?? throw new ArgumentNullException("ready");
            _clock = clock ?? throw new ArgumentNullException("clock");
        }

        public int Tick()
        {
            float now = _clock.Now;
            // -1 means no scan ran on this call. _nextScan starts at 0, so the first eligible call
            // scans at once.
            if (now < _nextScan) return -1;
            if (!_session.IsHost || _session.RemotePeerCount == 0) return -1;

            // Moved forward only when a scan runs, so a peer that is not the host keeps checking
            // on each call. A scan at 10 seconds allows the next at 13.
            _nextScan = now + Interval;
            return _audit.Execute(_world.ReadTier(), _action, _ready);
        }
    }
}
