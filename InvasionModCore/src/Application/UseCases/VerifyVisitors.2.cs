using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// The host's pass over every visitor: each one must report his version, mods
    /// and tier, and is expelled if the report does not match the host's or never
    /// arrives. Until then his hits are blocked.
    /// </summary>
    public sealed class VerifyVisitors
    {
        /// <summary>
        /// How long a visitor has to confirm before he is expelled. It starts once
        /// he has spawned, not from the connection.
        /// </summary>
        public const float ReportTimeout = 20f;

        /// <summary>How often the timeouts are read. A kick does not need to land on a frame.</summary>
        public const float CheckInterval = 1f;

        /// <summary>How long a verified visitor has to be on the stage before he counts as settled.</summary>
        public const float SettleTime = 5f;

        /// <summary>
        /// Per-peer state on the host. Rejected is set once and never cleared, so each entry is
        /// expelled at most once.
        /// </summary>
        private sealed class Visitor
        {
            public bool Verified;
            /// <summary>
            /// Stamped only on the first successful report, so later reports do not restart the
            /// settle time.
            /// </summary>
            public float VerifiedAt;
            public bool Rejected;

            /// <summary>When the spawn was first seen, so the deadline measures from then.</summary>
            public float SpawnedAt = -1f;
        }

        private readonly ISessionContext _session;
        private readonly IWorldProgressSource _world;
        private readonly IPeerDirectory _peers;
        private readonly IVisitorExpeller _expeller;
        private readonly IProgressionNotifier _notifier;
        private readonly IModLogger _log;
        private readonly IClock _clock;
        private readonly string _hostVersion;

        /// <summary>Read again each round, because the host can change worlds.</summary>
        private readonly System.Func<string> _expectedFingerprint;

        /// <summary>
        /// Keyed by peer id. On the host, entries stay here, even after rejection, until OnPeerLeft
        /// or Reset removes them.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<long, Visitor> _visitors =
            new System.Collections.Generic.Dictionary<long, Visitor>();

        /// <summary>Scratch buffer, so checking who expired does not allocate.</summary>
        private readonly System.Collections.Generic.List<long> _expired = new System.Collections.Generic.List<long>();

        /// <summary>
        /// Starts at 0, so the first Tick after a visitor appears checks at once.
        /// </summary>
        private float _nextCheck;

        public VerifyVisitors(
            ISessionContext session,
            IWorldProgressSource world,
            IPeerDirectory peers,
            IVisitorExpeller expeller,
            IProgressionNotifier notifier,
            IModLogger log,
            IClock clock,
            string hostVersion,
            System.Func<string> expectedFingerprint)
        {
            _session = session ?? throw new System.ArgumentNullException(nameof(session));
            _world = world ?? throw new System.ArgumentNullException(nameof(world));
            _peers = peers ?? throw new System.ArgumentNullException(nameof(peers));
            _expeller = expeller ?? throw new System.ArgumentNullException(nameof(expeller));
            _notifier = notifier ?? throw new System.ArgumentNullException(nameof(notifier));
            _log = log ?? throw new System.ArgumentNullException(nameof(log));
            _clock = clock ?? throw new System.ArgumentNullException(nameof(clock));
            // A null host version is compared as an empty string.
            _hostVersion = hostVersion ?? string.Empty;
            _expectedFingerprint = expectedFingerprint ?? throw new System.ArgumentNullException(nameof(expectedFingerprint));
        }

        /// <summary>
        /// How many connected visitors have not confirmed.
        /// </summary>
        public int UnverifiedCount
        {
            get
            {
                // Rejected visitors that have not left yet also count, because they are not
                // Verified.
                int n = 0;
                foreach (System.Collections.Generic.KeyValuePair<long, Visitor> pair in _visitors)
                {
                    if (!pair.Value.Verified)
                    {
                        n++;
                    }
                }

                return n;
            }
        }

        /// <summary>
        /// Whether a visitor has confirmed the host's values.
        /// </summary>
        public bool IsVerified(long peer)
        {
            Visitor v;
            return _visitors.TryGetValue(peer, out v) && v.Verified;
        }

        /// <summary>
        /// Returns whether a verified visitor has been on this host's stage long
        /// enough to trust, measured from the host's confirmation. An unverified
        /// visitor is never settled.
        /// </summary>
        public bool IsSettled(long peer)
        {
            Visitor v;
            if (!_visitors.TryGetValue(peer, out v))
            {
                // Peers that were never registered or have already left are not held back.
                return true; // not a watched visitor
            }

            // A visitor verified at 30 s is settled from 35 s. A failed report later clears
            // Verified and unsettles him again.
            return v.Verified && _clock.Now - v.VerifiedAt >= SettleTime;
        }

        /// <summary>A visitor is registered on the connection, not the spawn.</summary>
        public void OnPeerConnected(long peer)
        {
            // Peer 0 is never tracked, and only the host tracks anyone.
            if (!_session.IsHost || peer == 0)
            {
                return;
            }

            // A peer id that connects again replaces its old entry, so its verification and
            // deadline start over.
            _visitors[peer] = new Visitor();
        }

        /// <summary>
        /// The peer is gone, so there is nothing left to count.
        /// </summary>
        public void OnPeerLeft(long peer)
        {
            // No host check. Removing a peer that is not tracked does nothing.
            _visitors.Remove(peer);
        }

        /// <summary>Returns whether the report was accepted.</summary>
        public bool OnReport(long peer, VisitorReport report)
        {
            if (!_session.IsHost)
            {
                return false;
            }

            Visitor visitor;
            // The entry is created by the report, so a peer whose connect event never came still
            // gets checked.
            if (!_visitors.TryGetValue(peer, out visitor))
            {
                // The report can arrive before the connection has registered him.
                visitor = new Visitor();
                _visitors[peer] = visitor;
            }

            string who = NameOf(peer);
            // Fingerprint and tier are read on every report, so the check follows the world the
            // host is in now.
            string expected = _expectedFingerprint();
            int tier = _world.ReadTier();

            string reason = VisitorVerification.Check(report, _hostVersion, expected, tier);
            if (reason != null)
            {
                // A bad report revokes an earlier verification, so the peer's hits are blocked
                // again.
                visitor.Verified = false;
                Reject(peer, visitor,
                    who + " " + reason + ".",
                    VisitorVerification.Explain(report, _hostVersion, expected, tier));
                return false;
            }

            // Only the first success logs and stamps the time.
            if (!visitor.Verified)
            {
                _log.Info(who + " confirmo el tope: version, mods y mochila en orden.");
                visitor.VerifiedAt = _clock.Now;
            }

            visitor.Verified = true;
            return true;
        }

        public void Tick()
        {
            // Nothing is watched off the host or with no visitors.
            if (!_session.IsHost || _visitors.Count == 0)
            {
                return;
            }

            float now = _clock.Now;
            if (now < _nextCheck)
            {
                return;
            }

            _nextCheck = now + CheckInterval;

            // Collect first and expel after, so the dictionary is not changed
            // while it is being enumerated.
            _expired.Clear();
            foreach (System.Collections.Generic.KeyValuePair<long, Visitor> pair in _visitors)
            {
                Visitor visitor = pair.Value;
                // Verified and rejected visitors have no deadline left to watch.
                if (visitor.Verified || visitor.Rejected)
                {
                    continue;
                }

                // The deadline starts on the first check that sees the spawn. That can be up to
                // CheckInterval after the real spawn.
                if (visitor.SpawnedAt < 0f)
                {
                    if (_peers.IsSpawned(pair.Key))
                    {
                        visitor.SpawnedAt = now;
                    }

                    continue;
                }

                // A spawn first seen at 40 s is expelled on the first check after 60 s, at about
                // 61 s.
                if (now - visitor.SpawnedAt > ReportTimeout)
                {
                    _expired.Add(pair.Key);
                }
            }

            for (int i = 0; i < _expired.Count; i++)
            {
                long peer = _expired[i];
                // The id was taken from the dictionary in this same Tick, so the indexer finds it.
                Reject(peer, _visitors[peer],
                    NameOf(peer) + " did not confirm the cap within " + ReportTimeout.ToString("0") + " s: their mod is not working or has been modified.",
                    VisitorVerification.ExplainTimeout(ReportTimeout));
            }
        }

        /// <summary>
        /// Whether a hit from this peer should be blocked: an unverified visitor
        /// deals no damage. Only meaningful on the host.
        /// </summary>
        public bool BlocksDamageFrom(long peer)
        {
            Visitor visitor;
            // Off the host nothing is blocked. Unknown peers are not blocked either.
            return _session.IsHost && _visitors.TryGetValue(peer, out visitor) && !visitor.Verified;
        }

        /// <summary>Leaving the host's world clears everything, for the next one.</summary>
        public void Reset()
        {
            // Forgets every visitor without expelling anyone.
            _visitors.Clear();
            _nextCheck = 0f;
        }

        private void Reject(long peer, Visitor visitor, string reason, string forVisitor)
        {
            // Makes the log, the notice and the expulsion happen only once per entry.
            if (visitor.Rejected)
            {
                return;
            }

            visitor.Rejected = true;

            _log.Warning("Visitante sin verificar: " + reason + " Se lo echa.");
            _notifier.NotifyPlayer(reason + " They were expelled.");

            // The entry stays in the dictionary, marked Rejected, until the peer leaves.
            _expeller.Expel(peer, forVisitor);
        }

        private string NameOf(long peer)
        {
            string name = _peers.NameOf(peer);
            // Named visitors are quoted, so the name can sit inside a sentence.
            return string.IsNullOrEmpty(name) ? "A visitor" : "'" + name + "'";
        }
    }
}
