/*
 * Flips the manual PvP flag in VisitSession and pushes the new value to the network and to the
 * local player, but refuses while an invasion is active. Execute is the local entry point and
 * broadcasts; ApplyRemoteToggle applies a value received from elsewhere without broadcasting it
 * again.
 */
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{

    public sealed class ToggleManualPvp
    {
        private readonly VisitSession _session;
        private readonly ISessionContext _context;
        private readonly InvasionStatusProvider _status;
        private readonly INetworkGateway _network;
        private readonly IPlayerGateway _player;
        private readonly IProgressionNotifier _notifier;

        public ToggleManualPvp(
            VisitSession session,
            ISessionContext context,
            InvasionStatusProvider status,
            INetworkGateway network,
            IPlayerGateway player,
            IProgressionNotifier notifier)
        {
            _session = session;
            _context = context;
            _status = status;
            _network = network;
            _player = player;
            _notifier = notifier;
        }

        public PvpToggleOutcome Execute()
        {
            // This is checked first, so a refused toggle leaves the session flag, the network and
            // the player untouched.
            if (_status.InvasionActive)
            {
                _notifier.NotifyPlayer("PvP is forced by the invasion and cannot be turned off.");
                return PvpToggleOutcome.LockedByInvasion;
            }

            // The new value is the opposite of the stored flag, and that one value is stored,
            // broadcast and applied, so all three agree.
            var forced = !_session.PvpManual;
            _session.PvpManual = forced;
            _network.BroadcastPvp(forced);
            _player.SetPvp(forced);
            return PvpToggleOutcome.Sent;
        }

        public void ApplyRemoteToggle(bool forced)
        {
            _session.PvpManual = forced;
            _player.SetPvp(forced);
        }
    }
}
