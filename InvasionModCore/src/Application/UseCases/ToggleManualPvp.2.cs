/*
 * Flips the player's manual PvP flag unless an invasion is active. On success it stores the flag
 * in the visit session, broadcasts it and applies it to the local player. ApplyRemoteToggle
 * applies a value received from elsewhere without broadcasting it again.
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

        public ToggleManualPvp(VisitSession session, ISessionContext context, InvasionStatusProvider status,
                               INetworkGateway network, IPlayerGateway player, IProgressionNotifier notifier)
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
            // The refusal leaves the stored flag untouched and sends nothing.
            if (_status.InvasionActive)
            {
                _notifier.NotifyPlayer("PvP is forced by the invasion and cannot be turned off.");
                return PvpToggleOutcome.LockedByInvasion;
            }

            bool newValue = !_session.PvpManual;
            _session.PvpManual = newValue;
            _network.BroadcastPvp(newValue);
            _player.SetPvp(newValue);
            return PvpToggleOutcome.Sent;
        }

        public void ApplyRemoteToggle(bool forced)
        {
            // Sets the flag directly rather than toggling it, so receiving the same value twice
            // changes nothing.
            _session.PvpManual = forced;
            _player.SetPvp(forced);
        }
    }
}
