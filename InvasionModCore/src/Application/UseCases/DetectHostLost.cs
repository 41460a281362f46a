/*
 * Returns a visiting client to the main menu once its link to the host has stayed degraded for a
 * continuous stretch. Tick is called repeatedly: it clears the timer whenever there is no local
 * player, this peer is the host, or the link is healthy; it records the time of the first bad
 * reading; and it calls Kick once Debounce seconds have passed since then. Kick leaves the world
 * and sets a flag so that later ticks keep offering the menu error until the menu accepts it.
 */
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    public sealed class DetectHostLost
    {
        /// <summary>Seconds with a degraded link before returning to the menu. Above any temporary RTT/NAT stutter.</summary>
        public const float Debounce = 6f;
        public const string MenuMessage = "The connection to the host's world was lost. You are back at the main menu.";
        readonly ISessionContext _session;
        readonly IPlayerGateway _player;
        readonly IConnectionMonitor _connection;
        readonly IMenuGateway _menu;
        readonly IProgressionNotifier _notifier;
        readonly IModLogger _log;
        readonly IClock _clock;
        bool _awaitingMenu;
        /// <summary>
        /// Negative means no degraded stretch is being timed; otherwise it holds the clock time of
        /// the first bad reading.
        /// </summary>
        float _badSince = -1f;
        public DetectHostLost(ISessionContext session, IPlayerGateway player, IConnectionMonitor connection,
            IMenuGateway menu, IProgressionNotifier notifier, IModLogger log, IClock clock)
        {
            _session = session ?? throw new System.ArgumentNullException("session");
            _player = player ?? throw new System.ArgumentNullException("player");
            _connection = connection ?? throw new System.ArgumentNullException("connection");
            _menu = menu ?? throw new System.ArgumentNullException("menu");
            _notifier = notifier ?? throw new System.ArgumentNullException("notifier");
            _log = log ?? throw new System.ArgumentNullException("log");
            _clock = clock ?? throw new System.ArgumentNullException("clock");
        }
        public bool AwaitingMenu { get { return _awaitingMenu; } }
        public void Tick()
        {
            if (_awaitingMenu)
            {
                // Retried on every tick until the menu takes the message; while this is pending,
                // no connection checks run.
                if (_menu.TryShowConnectionError(MenuMessage))
                {
                    _awaitingMenu = false;
                }
                return;
            }
            if (!_player.HasLocalPlayer || _session.IsHost
                || !_connection.IsDegraded)
            {
                _badSince = -1f;
                return;
            }
            float now = _clock.Now;
            // The first bad tick only records its time. If it is seen at 10.0 s, a tick at 15.9 s
            // still waits and a tick at 16.0 s kicks.
            if (_badSince < 0f)
            {
                _badSince = now;
                return;
            }
            if (now - _badSince >= Debounce)
            {
                Kick();
            }
        }
        void Kick()
        {
            _awaitingMenu = true;
            _badSince = -1f;
            _log.Error("Conexion con el mundo del host perdida a mitad de invasion (status "
                + _connection.StatusText + "). Se vuelve al menu principal.");
            _notifier.NotifyPlayer("The connection to this world was lost. Returning to the main menu...");
            _menu.LeaveWorld();
        }
    }
}
