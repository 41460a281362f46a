using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Covenants;
using InvasionMod.Core.Domain.Discovery;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// The host's reaction to someone walking into his world: warns him, turns his own
    /// PvP on, and tells the visitors an invasion is under way.
    /// </summary>
    public sealed class WelcomeInvader
    {
        /// <summary>Sent to the visitor when the host's world is not open.</summary>
        public const string ClosedReason = "their world is not open to invasions";

        private readonly VisitSession _visit;
        private readonly ISessionContext _session;
        private readonly INetworkGateway _network;
        private readonly IPlayerGateway _player;
        private readonly IProgressionNotifier _notifier;
        private readonly IVisitorExpeller _expeller;
        private readonly IModLogger _log;
        /// <summary>
        /// The world's openness and tier gate, passed in as the "world" parameter.
        /// </summary>
        private readonly ToggleWorldOpen _openness;
        /// <summary>
        /// The pact each arriving invader announced, so his welcome names him with its title.
        /// </summary>
        private readonly Dictionary<long, CovenantBadge> _pacts = new Dictionary<long, CovenantBadge>();

        public WelcomeInvader(
            VisitSession visit,
            ISessionContext session,
            ToggleWorldOpen world,
            INetworkGateway network,
            IPlayerGateway player,
            IProgressionNotifier notifier,
            IVisitorExpeller expeller,
            IModLogger log)
        {
            _visit = visit ?? throw new System.ArgumentNullException(nameof(visit));
            _session = session ?? throw new System.ArgumentNullException(nameof(session));
            _openness = world ?? throw new System.ArgumentNullException(nameof(world));
            _network = network ?? throw new System.ArgumentNullException(nameof(network));
            _player = player ?? throw new System.ArgumentNullException(nameof(player));
            _notifier = notifier ?? throw new System.ArgumentNullException(nameof(notifier));
            _expeller = expeller ?? throw new System.ArgumentNullException(nameof(expeller));
            _log = log ?? throw new System.ArgumentNullException(nameof(log));
        }

        public static string Message(string who) =>
            $"You are being invaded: {who} entered your world. PvP enabled.";

        /// <summary>
        /// The tier is NOT checked here; the check waits until the peer announces
        /// himself as an invader.
        /// </summary>
        public bool OnPeerConnected(long peer)
        {
            // Only the host welcomes peers.
            if (!_session.IsHost)
            {
                return false;
            }

            // Refresh the world's openness and re-announce whether an invasion
            // is running, so the newcomer knows at once.
            _openness.Refresh();
            // Announces an invasion that is already running, so the newcomer learns of it on
            // arrival.
            _network.BroadcastInvasion(_visit.InvaderCount > 0);

            _log.Info($"Entro un jugador al mundo (peer {peer}).");
            return true;
        }

        /// <summary>
        /// The pact of an invader, sent just before he announces himself.
        /// </summary>
        public void OnInvaderPact(long sender, int covenantBadge)
        {
            if (!_session.IsHost)
            {
                return;
            }

            _pacts[sender] = CovenantBadge.FromCode(covenantBadge);
        }

        public bool OnInvaderAnnounced(long peer, string playerName, int characterTier)
        {
            if (!_session.IsHost)
            {
                return false;
            }

            // The host closed his world: no invader is accepted.
            if (!_openness.IsOpen)
            {
                _log.Warning($"Invasion rechazada: el peer {peer} se anuncio como invasor y este mundo no esta abierto a invasiones.");
                _expeller.Expel(peer, ClosedReason);
                return false;
            }

            // Checked against the host's current tier. Null means the gap is allowed.
            string rejection = TierGap.BlockReason(characterTier, _openness.CurrentTier);
            if (rejection != null)
            {
                _log.Warning($"Invasion rechazada: el peer {peer} esta fuera del rango del host: {rejection}");
                // The trailing period is trimmed so the reason reads like ClosedReason, as a bare
                // phrase.
                _expeller.Expel(peer, rejection.TrimEnd('.'));
                return false;
            }

            // When AddInvader declines, nothing is broadcast and PvP is left alone.
            if (!_visit.AddInvader(peer))
            {
                return false;
            }

            // Broadcast and PvP only after the invader has been recorded.
            _network.BroadcastInvasion(true);
            _player.SetPvp(true);

            _pacts.TryGetValue(peer, out var badge);
            var name = string.IsNullOrEmpty(playerName) ? "someone" : CovenantTable.TitledName(playerName, badge);
            _log.Info($"Invasion: {name} entro al mundo (peer {peer}).");
            _notifier.NotifyPlayer(Message(name));
            return true;
        }

        /// <summary>
        /// Returns whether this was the last invader and the invasion ended.
        /// </summary>
        public bool OnPeerLeft(long peer) => RemoveInvader(peer, "se fue");

        /// <summary>The invader died, so no peer is leaving: only the count moves.
        /// <paramref name="titledKiller"/> names who slew an invader, with his pact title.</summary>
        public bool OnPlayerDied(long peer, string titledKiller)
            => RemoveInvader(peer, string.IsNullOrEmpty(titledKiller) ? "murio" : titledKiller + " mato a");

        private bool RemoveInvader(long peer, string what)
        {
            _pacts.Remove(peer);
            // Off the host, or for a peer that was not an invader, nothing changes.
            if (!_session.IsHost || !_visit.RemoveInvader(peer))
            {
                return false;
            }

            // Others remain, so the invasion stays announced.
            if (_visit.InvaderCount > 0)
            {
                _log.Info($"Invasion: {what} un invasor (peer {peer}), quedan {_visit.InvaderCount}.");
                return false;
            }

            // The last invader has gone: the invasion broadcast is turned off.
            _network.BroadcastInvasion(false);
            _log.Info($"Invasion terminada: {what} el ultimo invasor (peer {peer}).");
            return true;
        }
    }
}
