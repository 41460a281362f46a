/*
 * Runs on the host when its player dies while invaders are present. It tells every peer that the
 * host died, naming the invader who landed the fatal hit if there was one. It then empties the
 * invader list, announces that the invasion is over and shows the banner. It returns false and
 * does nothing on a client or when there are no invaders.
 */
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    public sealed class EndInvasionOnHostDeath
    {
        readonly VisitSession _visit;
        readonly ISessionContext _session;
        readonly INetworkGateway _network;
        readonly IProgressionNotifier _notifier;
        readonly IModLogger _log;
        readonly ITelemetry _telemetry;
        public EndInvasionOnHostDeath(VisitSession visit, ISessionContext session, INetworkGateway network,
            IProgressionNotifier notifier, IModLogger log, ITelemetry telemetry = null)
        {
            _visit = visit ?? throw new System.ArgumentNullException("visit");
            _session = session ?? throw new System.ArgumentNullException("session");
            _network = network ?? throw new System.ArgumentNullException("network");
            _notifier = notifier ?? throw new System.ArgumentNullException("notifier");
            _log = log ?? throw new System.ArgumentNullException("log");
            _telemetry = telemetry ?? NullTelemetry.Instance;
        }
        /// <param name="killerPeer">Who dealt the fatal hit to the host, or 0/localPeer
        /// when it was not an invader. Carried by the broadcast and named on the
        /// banner.</param>
        public bool Execute(string hostName, long killerPeer, long localPeer, string killerName)
        {
            if (!_session.IsHost || _visit.InvaderCount == 0)
            {
                return false;
            }

            // A killer of 0, or the host's own peer, does not count as an invader. In both cases 0
            // and an empty name are sent, so the banner names no one.
            bool byInvader = killerPeer != 0 && killerPeer != localPeer;
            long sendable = byInvader ? killerPeer : 0;
            string sendableName = byInvader ? killerName : string.Empty;

            // The death broadcast goes out before the invasion-off broadcast, and the invader list
            // is cleared between the two.
            _network.BroadcastHostDied(hostName ?? string.Empty, sendable);
            _visit.ClearInvaders();
            _network.BroadcastInvasion(false);
            _log.Info("Invasion: murio el host"
                + (byInvader ? " a manos de " + (string.IsNullOrEmpty(sendableName) ? "un invasor" : sendableName) + " (peer " + sendable + ")" : string.Empty)
                + ". La invasion termino: los invasores vuelven a su mundo.");
            _telemetry.Event("invasion_ended", byInvader ? "murio el host a manos de un invasor" : "murio el host");
            _notifier.ShowBanner(Banner.HostDied(sendableName));
            return true;
        }
    }
}
