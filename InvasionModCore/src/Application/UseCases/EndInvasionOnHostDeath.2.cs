using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Muerte del host: si habia invasores, la invasion termina AHORA. Se avisa a todos de la muerte
    /// (con el peer del invasor que lo mato, si lo hubo), se olvidan los invasores y se anuncia el fin
    /// de la invasion.
    /// </summary>
    public sealed class EndInvasionOnHostDeath
    {
        private readonly VisitSession _visit;
        private readonly ISessionContext _session;
        private readonly INetworkGateway _network;
        private readonly IProgressionNotifier _notifier;
        private readonly IModLogger _log;

        public EndInvasionOnHostDeath(VisitSession visit, ISessionContext session, INetworkGateway network,
            IProgressionNotifier notifier, IModLogger log)
        {
            _visit = visit ?? throw new ArgumentNullException(nameof(visit));
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _network = network ?? throw new ArgumentNullException(nameof(network));
            _notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>Mensaje al host: quien lo mato, si se sabe, y que la invasion termino.</summary>
        public static string Message(string killerName)
        {
            // An empty or null killerName yields "You died. The invasion is over: ...".
            return (string.IsNullOrEmpty(killerName) ? "You died" : killerName + " killed you")
                + ". The invasion is over: the invaders return to their worlds.";
        }

        /// <returns>true si era una invasion activa del host y se termino; false si no habia invasion.</returns>
        public bool Execute(string hostName, long killerPeer, long localPeer, string killerName)
        {
            // Only a host with at least one invader ends an invasion. A host death without
            // invaders is ignored.
            if (!_session.IsHost || _visit.InvaderCount == 0) return false;
            // A killer peer of 0 or equal to the local peer counts as no killer, so self-inflicted
            // or environmental deaths broadcast killer 0.
            bool killed = killerPeer != 0L && killerPeer != localPeer;
            long killer = killed ? killerPeer : 0L;
            // The killer name is shown only when there is a real killer. Otherwise Message gets
            // empty and says "You died".
            string shownBy = killed ? killerName : string.Empty;

            // The death is broadcast before invaders are cleared and before the invasion-off
            // broadcast. Receivers learn why before the invasion ends.
            _network.BroadcastHostDied(hostName ?? string.Empty, killer);
            _visit.ClearInvaders();
            _network.BroadcastInvasion(false);
            _log.Info($"Invasion: murio el host{(killed ? " a manos de " + (string.IsNullOrEmpty(shownBy) ? "un invasor" : shownBy) + " (peer " + killer + ")" : string.Empty)}. La invasion termino: los invasores vuelven a su mundo.");
            _notifier.NotifyPlayer(Message(shownBy));
            return true;
        }
    }
}
