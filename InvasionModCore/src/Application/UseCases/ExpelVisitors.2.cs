/*
 * Expels a peer in two steps: Expel sends a network notice and sets a deadline Grace seconds
 * ahead, and Tick, called repeatedly, kicks every peer whose deadline has passed. The _kickAt map
 * is the shared state. OnPeerLeft drops a peer that left on its own, and Reset drops all pending
 * kicks.
 */
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Saca a un invasor que infringe (equipo por encima del tope): primero se le avisa por la red
    /// para que se vaya solo.
    ///
    /// Si el peer NO se va solo en <see cref="Grace"/> segundos, se lo echa con
    /// <see cref="IPeerDirectory.Kick"/>.
    /// </summary>
    public sealed class ExpelVisitors : IVisitorExpeller
    {
        public const float Grace = 15f;

        private readonly INetworkGateway _network;
        private readonly IPeerDirectory _peers;
        private readonly IModLogger _log;
        private readonly IClock _clock;
        /// <summary>
        /// Deadline per peer in clock seconds. A key is present only between the notice and the
        /// forced kick or the peer's departure.
        /// </summary>
        private readonly Dictionary<long, float> _kickAt = new Dictionary<long, float>();
        /// <summary>
        /// Reused buffer that collects due peers first, because the dictionary cannot be modified
        /// while it is being enumerated.
        /// </summary>
        private readonly List<long> _due = new List<long>();

        public ExpelVisitors(INetworkGateway network, IPeerDirectory peers, IModLogger log, IClock clock)
        {
            _network = network ?? throw new System.ArgumentNullException(nameof(network));
            _peers = peers ?? throw new System.ArgumentNullException(nameof(peers));
            _log = log ?? throw new System.ArgumentNullException(nameof(log));
            _clock = clock ?? throw new System.ArgumentNullException(nameof(clock));
        }

        public bool IsLeaving(long peer)
        {
            return _kickAt.ContainsKey(peer);
        }

        public void Expel(long peer, string reason)
        {
            // Peer 0 is ignored. A repeat call keeps the first deadline: a notice at 10 s still
            // gives a kick at 25 s.
            if (peer == 0L || _kickAt.ContainsKey(peer)) return;
            _kickAt[peer] = _clock.Now + Grace;
            _network.SendExpelled(peer, reason ?? string.Empty);
            _log.Info($"Se le aviso al peer {peer} que se vaya: {reason}. Si sigue en {(int)Grace} s, se lo echa.");
        }

        public void Tick()
        {
            if (_kickAt.Count == 0) return;
            float now = _clock.Now;
            _due.Clear();
            foreach (KeyValuePair<long, float> entry in _kickAt)
            {
                // The deadline is inclusive: at now 25 with a deadline of 25, the peer is kicked.
                if (now >= entry.Value) _due.Add(entry.Key);
            }
            for (int i = 0; i < _due.Count; i++)
            {
                long peer = _due[i];
                _kickAt.Remove(peer);
                _log.Warning($"El peer {peer} no se fue solo tras el aviso: se lo echa.");
                _peers.Kick(peer);
            }
        }

        public void OnPeerLeft(long peer)
        {
            // Removing an absent key does nothing, so this can be called for any peer.
            _kickAt.Remove(peer);
        }

        public void Reset()
        {
            _kickAt.Clear();
        }
    }
}
