using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Removes visitors in two steps. Expel sends the peer a leave notice and records a kick
    /// deadline Grace seconds ahead. Tick then kicks every peer whose deadline has passed.
    /// OnPeerLeft drops a peer that left on its own so it is never kicked, and Reset forgets every
    /// pending deadline.
    /// </summary>
    public sealed class ExpelVisitors : IVisitorExpeller
    {
        /// <summary>How long a visitor has to leave on their own once asked. Past it,
        /// the host kicks them.</summary>
        public const float Grace = 15f;

        readonly INetworkGateway _network;
        readonly IPeerDirectory _peers;
        readonly IModLogger _log;
        readonly ITelemetry _telemetry;
        readonly IClock _clock;
        /// <summary>
        /// Maps a peer id to the clock time at which it gets kicked; a peer counts as leaving while
        /// it has an entry here.
        /// </summary>
        readonly Dictionary<long, float> _kickAt = new Dictionary<long, float>();
        /// <summary>
        /// Due peers are collected first because the dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        readonly List<long> _due = new List<long>();

        public ExpelVisitors(INetworkGateway network, IPeerDirectory peers, IModLogger log,
            IClock clock, ITelemetry telemetry = null)
        {
            _network = network ?? throw new System.ArgumentNullException("network");
            _peers = peers ?? throw new System.ArgumentNullException("peers");
            _log = log ?? throw new System.ArgumentNullException("log");
            _clock = clock ?? throw new System.ArgumentNullException("clock");
            _telemetry = telemetry ?? NullTelemetry.Instance;
        }

        public bool IsLeaving(long peer) { return _kickAt.ContainsKey(peer); }

        /// <summary>Idempotent: asking an already asked peer doesn't re-notify or re-arm
        /// the grace timer.</summary>
        public void Expel(long peer, string reason)
        {
            // Peer 0 is ignored.
            if (peer == 0 || _kickAt.ContainsKey(peer))
            {
                return;
            }
            // If a peer is asked at 100 s, the first Tick at or after 115 s kicks it.
            _kickAt[peer] = _clock.Now + Grace;
            _network.SendExpelled(peer, reason ?? string.Empty);
            _log.Info("Se le aviso al peer " + peer + " que se vaya: " + reason
                + ". Si sigue en " + Grace.ToString("0.#") + " s, se lo echa.");
            _telemetry.Event("visitor_expelled", reason);
        }

        public void Tick()
        {
            if (_kickAt.Count == 0)
            {
                return;
            }
            float now = _clock.Now;
            _due.Clear();
            foreach (KeyValuePair<long, float> pair in _kickAt)
            {
                if (now >= pair.Value)
                {
                    _due.Add(pair.Key);
                }
            }
            for (int index = 0; index < _due.Count; index++)
            {
                long peer = _due[index];
                // The entry is removed before the kick, so each deadline leads to a single kick.
                _kickAt.Remove(peer);
                _log.Warning("El peer " + peer + " no se fue solo tras el aviso: se lo echa.");
                _peers.Kick(peer);
            }
        }

        public void OnPeerLeft(long peer) { _kickAt.Remove(peer); }

        public void Reset() { _kickAt.Clear(); }
    }
}
