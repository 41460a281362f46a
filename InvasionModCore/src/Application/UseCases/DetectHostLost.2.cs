using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Detecta que se perdio la conexion con el mundo del host a mitad de una invasion: si la
    /// conexion sigue degradada durante <see cref="Debounce"/> segundos (jugador local presente y sin
    /// ser host), se sale del mundo y, al aparecer el menu principal, se muestra el error alli via
    /// <see cref="IMenuGateway"/>.
    /// </summary>
    public sealed class DetectHostLost
    {
        public const float Debounce = 6f;
        public const string MenuMessage = "The connection to the host's world was lost. You are back at the main menu.";

        private readonly ISessionContext _session;
        private readonly IPlayerGateway _player;
        private readonly IConnectionMonitor _connection;
        private readonly IMenuGateway _menu;
        private readonly IProgressionNotifier _notifier;
        private readonly IModLogger _log;
        private readonly IClock _clock;
        /// <summary>
        /// Once set, Tick only tries to show the menu error until it succeeds. Degraded-connection
        /// checks pause meanwhile.
        /// </summary>
        private bool _awaitingMenu;
        /// <summary>
        /// A negative value means no degraded period is being timed.
        /// </summary>
        private float _badSince = -1f;

        public DetectHostLost(ISessionContext session, IPlayerGateway player, IConnectionMonitor connection,
            IMenuGateway menu, IProgressionNotifier notifier, IModLogger log, IClock clock)
        {
            _session = session ?? throw new System.ArgumentNullException(nameof(session));
            _player = player ?? throw new System.ArgumentNullException(nameof(player));
            _connection = connection ?? throw new System.ArgumentNullException(nameof(connection));
            _menu = menu ?? throw new System.ArgumentNullException(nameof(menu));
            _notifier = notifier ?? throw new System.ArgumentNullException(nameof(notifier));
            _log = log ?? throw new System.ArgumentNullException(nameof(log));
            _clock = clock ?? throw new System.ArgumentNullException(nameof(clock));
        }

        /// <summary>Salio del mundo perdido y el error aun no se pudo mostrar en el menu principal.</summary>
        public bool AwaitingMenu { get { return _awaitingMenu; } }

        public void Tick()
        {
            if (_awaitingMenu)
            {
                // The menu may not exist yet right after leaving. The message is retried every
                // tick until TryShowConnectionError reports that it was shown.
                if (_menu.TryShowConnectionError(MenuMessage)) _awaitingMenu = false;
                return;
            }
            // Any healthy tick, becoming host, or losing the local player restarts the timer. The
            // degradation must be continuous.
            if (!_player.HasLocalPlayer || _session.IsHost || !_connection.IsDegraded)
            {
                _badSince = -1f;
                return;
            }
            float now = _clock.Now;
            // The first degraded tick only starts the timer. With ticks at 0, 3 and 6 seconds, the
            // kick happens at 6.
            if (_badSince < 0f) { _badSince = now; return; }
            if (now - _badSince < Debounce) return;
            Kick();
        }

        private void Kick()
        {
            // _awaitingMenu is set before LeaveWorld, so the following ticks wait for the menu
            // instead of timing again.
            _awaitingMenu = true;
            _badSince = -1f;
            _log.Error($"Conexion con el mundo del host perdida a mitad de invasion (status {_connection.StatusText}). Se vuelve al menu principal.");
            _notifier.NotifyPlayer("The connection to this world was lost. Returning to the main menu...");
            _menu.LeaveWorld();
        }
    }
}
