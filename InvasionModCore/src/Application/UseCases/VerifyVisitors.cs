using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Host-side check of visitors. Each peer must send a report that passes VisitorVerification
    /// within ReportTimeout of spawning, or it is expelled. Damage from unverified peers can be
    /// blocked through BlocksDamageFrom.
    /// </summary>
    public sealed class VerifyVisitors {
        /// <summary>
        /// Segundos desde que el visitante aparece hasta que debe haber confirmado el tope.
        /// </summary>
        public const float ReportTimeout = 20f;

        /// <summary>
        /// Cada cuantos segundos se revisan los visitantes.
        /// </summary>
        public const float CheckInterval = 1f;

        /// <summary>
        /// Segundos tras la verificacion antes de considerar al visitante asentado.
        /// </summary>
        public const float SettleTime = 5f;

        private readonly ISessionContext _session;
        private readonly IWorldProgressSource _world;
        private readonly IPeerDirectory _peers;
        private readonly IVisitorExpeller _expeller;
        private readonly IProgressionNotifier _notifier;
        private readonly IModLogger _log;
        private readonly IClock _clock;
        private readonly string _hostVersion;
        private readonly Func<string> _expectedFingerprint;
        private readonly Func<long, bool> _isInvader;

        /// <summary>
        /// Keyed by peer id. Entries are only added on the host, and rejected visitors stay until
        /// OnPeerLeft or Reset.
        /// </summary>
        private readonly Dictionary<long, Visitor> _visitors = new Dictionary<long, Visitor>();
        private float _nextCheck;
        /// <summary>
        /// A reused buffer, because Reject cannot run while _visitors is being enumerated.
        /// </summary>
        private readonly List<long> _expired = new List<long>();

        public VerifyVisitors(
            ISessionContext session,
            IWorldProgressSource world,
            IPeerDirectory peers,
            IVisitorExpeller expeller,
            IProgressionNotifier notifier,
            IModLogger log,
            IClock clock,
            string hostVersion,
            Func<string> expectedFingerprint,
            Func<long, bool> isInvader)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _peers = peers ?? throw new ArgumentNullException(nameof(peers));
            _expeller = expeller ?? throw new ArgumentNullException(nameof(expeller));
            _notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _hostVersion = hostVersion ?? string.Empty;
            _expectedFingerprint = expectedFingerprint ?? throw new ArgumentNullException(nameof(expectedFingerprint));
            _isInvader = isInvader ?? throw new ArgumentNullException(nameof(isInvader));
        }

        /// <summary>
        /// Visitantes que aun no confirmaron.
        /// </summary>
        public int UnverifiedCount
        {
            get
            {
                var count = 0;
                foreach (var visitor in _visitors.Values)
                {
                    if (!visitor.Verified) count++;
                }
                return count;
            }
        }

        /// <summary>True si el peer esta registrado y verificado.</summary>
        public bool IsVerified(long peer) => _visitors.TryGetValue(peer, out var visitor) && visitor.Verified;

        /// <summary>
        /// True si el peer no esta registrado, o si lleva verificado al menos SettleTime segundos.
        /// </summary>
        public bool IsSettled(long peer)
        {
            // Unregistered peers count as settled, which covers every peer on a client.
            if (!_visitors.TryGetValue(peer, out var visitor)) return true;
            return visitor.Verified && _clock.Now - visitor.VerifiedAt >= SettleTime;
        }

        /// <summary>
        /// Registra al peer como no verificado. Solo lo hace el host.
        /// </summary>
        public void OnPeerConnected(long peer)
        {
            // Peer 0 is ignored. A reconnect replaces the entry, so verification and rejection
            // start over.
            if (!_session.IsHost || peer == 0) return;
            _visitors[peer] = new Visitor();
        }

        /// <summary>
        /// Quita al peer del registro.
        /// </summary>
        public void OnPeerLeft(long peer)
        {
            _visitors.Remove(peer);
        }

        /// <summary>
        /// Procesa el informe de un visitante. Solo lo hace el host.
        /// </summary>
        /// <returns>True si el visitante quedo verificado.</returns>
        public bool OnReport(long peer, VisitorReport report)
        {
            if (!_session.IsHost) return false;

            if (!_visitors.TryGetValue(peer, out var visitor))
            {
                // El informe puede llegar antes que el aviso de conexion.
                visitor = new Visitor();
                _visitors[peer] = visitor;
            }

            var name = NameOf(peer);
            var expected = _expectedFingerprint();
            var tier = _world.ReadTier();
            var invader = _isInvader(peer);

            var reason = VisitorVerification.Check(report, _hostVersion, expected, tier, invader);
            if (reason is not null)
            {
                // A failing report after an earlier success revokes verification. Reject acts only
                // once per visitor, so repeated bad reports expel once.
                visitor.Verified = false;
                Reject(peer, visitor, name + " " + reason + ".",
                    VisitorVerification.Explain(report, _hostVersion, expected, tier, invader));
                return false;
            }

            // VerifiedAt is set only on the change to verified, so repeated good reports do not
            // restart SettleTime.
            if (!visitor.Verified)
            {
                _log.Info(invader
                    ? name + " confirmo el tope: version, mods y mochila en orden."
                    : name + " verificado como amigo del host (sin tope): version y mods en orden.");
                visitor.VerifiedAt = _clock.Now;
            }

            visitor.Verified = true;
            return true;
        }

        /// <summary>
        /// Expulsa a los visitantes que no confirmaron a tiempo despues de aparecer.
        /// </summary>
        public void Tick()
        {
            if (!_session.IsHost || _visitors.Count == 0) return;

            var now = _clock.Now;
            if (now < _nextCheck) return;
            _nextCheck = now + CheckInterval;

            // Se juntan primero, porque Reject no puede correr mientras se recorre el diccionario.
            _expired.Clear();
            foreach (var pair in _visitors)
            {
                var visitor = pair.Value;
                // Rejected visitors are skipped, so an expelled peer is not expelled again on
                // every check.
                if (visitor.Verified || visitor.Rejected) continue;
                // El plazo empieza a contar cuando el peer aparece.
                if (visitor.SpawnedAt < 0f)
                {
                    // The spawn is noted at the first check that sees it, so the real limit is
                    // ReportTimeout plus up to one CheckInterval.
                    if (_peers.IsSpawned(pair.Key)) visitor.SpawnedAt = now;
                    continue;
                }

                // For example, a spawn first seen at 50 is expelled at the first check after 70.
                if (now - visitor.SpawnedAt > ReportTimeout) _expired.Add(pair.Key);
            }

            for (var i = 0; i < _expired.Count; i++)
            {
                var peer = _expired[i];
                Reject(peer, _visitors[peer],
                    NameOf(peer) + " did not confirm the cap within " + ((int)ReportTimeout) +
                    " s: their mod is not working or has been modified.",
                    VisitorVerification.ExplainTimeout(ReportTimeout));
            }
        }

        /// <summary>
        /// True si el host debe ignorar el daño de ese peer porque aun no esta verificado.
        /// </summary>
        public bool BlocksDamageFrom(long peer)
        {
            // Never blocks on clients, and never blocks for peers that are not registered.
            return _session.IsHost && _visitors.TryGetValue(peer, out var visitor) && !visitor.Verified;
        }

        /// <summary>
        /// Olvida todos los visitantes.
        /// </summary>
        public void Reset()
        {
            _visitors.Clear();
            // The next Tick checks at once.
            _nextCheck = 0;
        }

        private void Reject(long peer, Visitor visitor, string reason, string forVisitor)
        {
            // Makes repeated calls harmless: the log entry, notice and expel happen once per
            // visitor entry.
            if (visitor.Rejected) return;
            visitor.Rejected = true;
            _log.Warning("Visitante sin verificar: " + reason + " Se lo echa.");
            _notifier.NotifyPlayer(reason + " They were expelled.");
            _expeller.Expel(peer, forVisitor);
        }

        private string NameOf(long peer)
        {
            var name = _peers.NameOf(peer);
            return string.IsNullOrEmpty(name) ? "A visitor" : "'" + name + "'";
        }

        /// <summary>
        /// Estado de un visitante.
        /// </summary>
        private sealed class Visitor
        {
            public bool Verified;
            public float VerifiedAt;
            public bool Rejected;
            public float SpawnedAt = -1f;
        }
    }
}
