/*
 * Takes the invader from their own world to another host's world as a small state machine that
 * Tick advances each frame: Idle, then Preflight, then Handoff, then Travelling, then back to
 * Idle. Request checks the inputs and starts Preflight. In Preflight the target lobby is probed
 * about once a second, without leaving the current world. After a good probe, Handoff leaves to
 * the menu and keeps calling TryJoin. Travelling waits until a world is loaded, then marks the
 * player as an invader and announces them. Any failure or timeout goes through Fail, which calls
 * Reset and shows the error.
 */
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Travel;
using InvasionMod.Core.Domain.Visit;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Tiers;
using System;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>Outcome of a host click, for the caller's telemetry.</summary>
    public enum TravelRequestOutcome
    {
        /// <summary>
        /// Every check passed, the destination fields were filled in and the phase is now
        /// Preflight.
        /// </summary>
        Started,
        /// <summary>
        /// The owner was 0, so the method returned before any travel state changed.
        /// </summary>
        UnknownOwner,
        /// <summary>
        /// The local user id is non-zero and equals the lobby owner.
        /// </summary>
        OwnWorld,
        /// <summary>
        /// The player is not in a world, and the preflight has to run from one.
        /// </summary>
        NotInWorld
    }

    /// <summary>
    /// El viaje del invasor al mundo de otro
    ///
    /// Primero se pregunta al mundo destino, sin dejar el propio (preflight).
    /// Luego se sale al menu y se une al destino automaticamente.
    /// </summary>
    public sealed class TravelToWorld
    {
        /// <summary>
        /// How many seconds, counted from Request, the target may report offline before the trip is
        /// cancelled.
        /// </summary>
        public const float PreflightTimeout = 10f;

        /// <summary>
        /// Preflight probes at most once per this many seconds. A Request at 0 probes on the first
        /// Tick, and the next probe comes at 1.0 or later.
        /// </summary>
        public const float ProbeInterval = 1f;

        /// <summary>
        /// One timeout covers Handoff and Travelling together, because _startedAt is reset when
        /// Handoff begins but not when Travelling begins. For example, Handoff starts at 100, the
        /// join succeeds at 112, and loading still fails after 130.
        /// </summary>
        public const float HandoffTimeout = 30f;

        /// <summary>
        /// Seconds after a successful join before the progress view is cleared, even if the world
        /// is still loading.
        /// </summary>
        public const float OverlayGrace = 0.75f;

        /// <summary>
        /// How long ShowError keeps the failure message on screen.
        /// </summary>
        public const float ErrorSeconds = 9f;

        private readonly VisitSession _visit;
        private readonly INetworkGateway _network;
        private readonly ITravelGateway _travel;
        private readonly IMenuGateway _menu;
        private readonly ITravelView _view;
        private readonly IProgressionNotifier _notifier;
        private readonly IModLogger _log;
        private readonly ITelemetry _telemetry;
        private readonly IClock _clock;
        /// <summary>
        /// The tier is read on arrival, not when the trip is requested.
        /// </summary>
        private readonly Func<int> _characterTier;
        /// <summary>
        /// This is optional; when it is null, the announced badge is 0.
        /// </summary>
        private readonly Func<int> _covenantBadge;
        /// <summary>
        /// Fase actual del viaje.
        /// </summary>
        private Phase _phase;

        /// <summary>Lobby al que se va.</summary>
        private ulong _lobby;

        /// <summary>
        /// Dato de union que entrega el preflight.
        /// </summary>
        private object _joinToken;

        /// <summary>
        /// Inicio de la fase actual.
        /// </summary>
        private float _startedAt;

        /// <summary>
        /// Proxima consulta al destino.
        /// </summary>
        private float _nextProbe;

        /// <summary>Nombre completo del destino, para los logs.</summary>
        private string _destinationName = string.Empty;

        /// <summary>Nombre corto del destino, para el banner y la pantalla de progreso.</summary>
        private string _shortName = string.Empty;

        /// <summary>
        /// Momento en que se quita la pantalla de progreso tras conectar; -1 si no hay.
        /// </summary>
        private float _overlayClearAt = -1f;

        public TravelToWorld(VisitSession visit, INetworkGateway network, ITravelGateway travel,
            IMenuGateway menu, ITravelView view, IProgressionNotifier notifier, IModLogger log,
            IClock clock, Func<int> characterTier, ITelemetry telemetry = null, Func<int> covenantBadge = null)
        {
            // This is assigned without a null check, because a missing callback is a valid case.
            _covenantBadge = covenantBadge;
            _visit = visit ?? throw new ArgumentNullException(nameof(visit));
            _characterTier = characterTier ?? throw new ArgumentNullException(nameof(characterTier));
            _network = network ?? throw new ArgumentNullException(nameof(network));
            _travel = travel ?? throw new ArgumentNullException(nameof(travel));
            _menu = menu ?? throw new ArgumentNullException(nameof(menu));
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _telemetry = telemetry ?? NullTelemetry.Instance;
        }

        /// <summary>True si hay un viaje en curso.</summary>
        public bool Pending => _phase != Phase.Idle;

        /// <summary>
        /// Pide viajar al mundo elegido. Solo se puede desde el mundo propio.
        /// </summary>
        /// <param name="lobby">Lobby del destino.</param>
        /// <param name="owner">SteamID del host, segun el lobby.</param>
        /// <param name="label">Nombre completo (for log).</param>
        /// <param name="worldName">Nombre short (banner/overlay).</param>
        public TravelRequestOutcome Request(ulong lobby, ulong owner, string label, string worldName)
        {
            // An owner of 0 means the lobby did not supply its host, so there is no one to join.
            if (owner == 0)
            {
                _log.Info("Viaje pedido a '" + label + "'.");
                _log.Error("No se puede viajar: el host llego con SteamID 0. El lobby no entrego su propietario.");
                _view.ShowSearchStatus("Could not read the host of that world.");
                return TravelRequestOutcome.UnknownOwner;
            }

            var local = _travel.LocalUserId;
            // A local id of 0 is taken as unknown, so it never counts as the player's own world.
            if (local != 0 && local == owner)
            {
                _log.Warning("No se puede uno unir a su propio mundo ('" + label + "').");
                _view.ShowSearchStatus("That world is yours. Press 'Allow invasion' so others can invade it.");
                return TravelRequestOutcome.OwnWorld;
            }

            // Preflight probes from inside a world and then leaves it, so travel cannot start from
            // the menu.
            if (!_travel.InWorld)
            {
                _log.Info("Viaje pedido desde el menu: se ignora, hay que estar en un mundo.");
                _view.ShowSearchStatus("Enter your own world first to travel.");
                _notifier.NotifyPlayer("You must be in your own world to travel to another.");
                return TravelRequestOutcome.NotInWorld;
            }

            _view.CloseSearch();

            var now = _clock.Now;
            _lobby = lobby;
            _joinToken = null;
            _destinationName = label ?? string.Empty;
            _shortName = string.IsNullOrEmpty(worldName) ? _destinationName : worldName;
            _startedAt = now;
            // Setting the next probe to now makes the first Tick probe at once instead of waiting
            // for a full interval.
            _nextProbe = now;
            _overlayClearAt = -1f;
            _phase = Phase.Preflight;

            _view.ShowProgress("Invading", _shortName, "Checking the host's world...");
            _notifier.NotifyPlayer("Trying to invade " + _shortName + "...");
            _log.Info("Intentando invadir '" + label + "': se comprueba el destino desde tu mundo, sin salir todavia.");
            return TravelRequestOutcome.Started;
        }

        /// <summary>
        /// Se llama en cada frame.
        /// </summary>
        public void Tick()
        {
            switch (_phase)
            {
                case Phase.Preflight:
                    TickPreflight();
                    break;
                case Phase.Handoff:
                    TickHandoff();
                    break;
                case Phase.Travelling:
                    TickTravelling();
                    break;
            }
        }

        /// <summary>
        /// Cancela el viaje mientras todavia se esta en el mundo propio.
        /// </summary>
        public bool Cancel()
        {
            // Once Handoff has called LeaveWorld, the player's own world is already gone, so only
            // Preflight can still be cancelled.
            if (_phase != Phase.Preflight) return false;
            _log.Info("Viaje a '" + _destinationName + "' cancelado por el jugador (Esc).");
            Reset();
            _view.Clear();
            _notifier.NotifyPlayer("Trip cancelled.");
            return true;
        }

        private void TickPreflight()
        {
            var now = _clock.Now;
            if (now < _nextProbe) return;
            _nextProbe = now + ProbeInterval;

            // If matchmaking is not ready, the trip fails at once instead of retrying until the
            // timeout.
            if (!_travel.MatchmakingReady)
            {
                Fail("Steam is not ready yet. Try again in a moment.");
                return;
            }

            var status = _travel.Probe(_lobby);
            if (!status.Online)
            {
                // The timeout applies only while the target answers offline; an online reply goes
                // on to the version check whatever the elapsed time. The strict comparison lets
                // one probe run at exactly 10 s.
                if (now - _startedAt > PreflightTimeout)
                {
                    FailTimeout(_shortName + " is no longer announcing a world. The host closed it.");
                    return;
                }

                // The countdown shown to the player. With a start at 0 and a probe at 6.4, left is
                // 3.6, which the "0" format shows as "4".
                var left = Math.Max(0f, PreflightTimeout - (now - _startedAt));
                _view.ShowProgress("Invading", _shortName,
                    "Waiting for the host to open the world... (" + left.ToString("0") + "s)");
                return;
            }

            // La version de red se compara antes de salir del mundo propio.
            var localVersion = _travel.LocalNetworkVersion;
            // A non-null result describes the incompatibility and is used in both the log and the
            // player's message.
            var mismatch = NetworkVersionRule.Mismatch(status.NetworkVersion, localVersion);
            if (mismatch is not null)
            {
                _log.Info("Destino con version de red incompatible: '" + _destinationName + "'.");
                _log.Error("Version de red incompatible con el host: host=" + status.NetworkVersion +
                    " local=" + localVersion + " (" + mismatch + ").");
                Fail("Cannot join: " + mismatch + ". Your game (network " + localVersion + ") and the host's (" +
                    status.NetworkVersion + ") do not match.");
                return;
            }

            // The join token is kept from this probe because it is what TryJoin uses during
            // Handoff.
            _joinToken = status.JoinToken;
            var secure = status.PasswordProtected ? " (pide clave)" : string.Empty;
            _log.Info("Preflight OK para '" + _destinationName + "': el mundo '" + status.ServerName + "' esta abierto, " +
                status.PlayerCount + "/" + status.PlayerLimit + " jugadores, red " + status.NetworkVersion +
                ", tipo de servidor " + status.ServerType + secure + ".");

            _view.ShowProgress("Invading", _shortName,
                status.PasswordProtected ? "Opening the host's world, it will ask for the password..." : "Opening the host's world...");
            // The phase and the clock change before LeaveWorld, so the next Tick measures the
            // handoff timeout from this moment.
            _phase = Phase.Handoff;
            _startedAt = now;

            _menu.LeaveWorld();
        }

        private void TickHandoff()
        {
            var now = _clock.Now;
            if (now - _startedAt > HandoffTimeout)
            {
                FailTimeout("The menu did not appear in time.");
                return;
            }

            // This is polled every frame without ProbeInterval, until the join starts or the
            // handoff timeout fires.
            if (!_travel.TryJoin(_joinToken)) return;

            _log.Info("Conectando con '" + _destinationName + "' (union automatica, sin pantalla de personaje).");
            _phase = Phase.Travelling;
            _overlayClearAt = now + OverlayGrace;
        }

        private void TickTravelling()
        {
            // Being in a world again after leaving means the destination has finished loading.
            if (_travel.InWorld)
            {
                var shortName = _shortName;
                var world = _destinationName;
                // The names are copied first because Reset empties them. Reset runs before the
                // announcements, so Pending is already false.
                Reset();

                var invaderTier = _characterTier();
                _visit.MarkInvader(invaderTier);
                _network.AnnounceInvader(invaderTier, _covenantBadge?.Invoke() ?? 0);
                _telemetry.Event("invasion_arrived", "invasor " + TierScale.Name(invaderTier));
                _view.Clear();
                _log.Info("Llegaste a '" + world + "'.");
                _notifier.ShowBanner(Banner.Invading(shortName));
                return;
            }

            var now = _clock.Now;
            if (now - _startedAt > HandoffTimeout)
            {
                FailTimeout("The loading did not finish.");
                return;
            }

            // -1 means there is nothing to clear, so the overlay is cleared at most once per trip.
            if (_overlayClearAt > 0 && now >= _overlayClearAt)
            {
                _overlayClearAt = -1f;
                _view.Clear();
            }
        }

        /// <summary>
        /// Cancela el viaje porque una fase tardo demasiado.
        /// </summary>
        private void FailTimeout(string detail)
        {
            Fail(detail + " The trip was cancelled.");
        }

        /// <summary>
        /// Cancela el viaje y muestra el error al jugador.
        /// </summary>
        private void Fail(string message)
        {
            _log.Warning("Viaje a '" + _destinationName + "' cancelado: " + message);
            _telemetry.Event("travel_failed", message);
            // Copied before Reset, which empties the field that the error view and the notice
            // still need.
            var shortName = _shortName;
            Reset();
            _view.ShowError(shortName, message, ErrorSeconds);
            _notifier.NotifyPlayer("Could not join " + shortName + ". " + message);
        }

        /// <summary>
        /// This returns every travel field to its idle value but leaves the view alone; callers
        /// either clear the view or show an error.
        /// </summary>
        private void Reset()
        {
            _phase = Phase.Idle;
            _lobby = 0;
            _joinToken = null;
            _destinationName = string.Empty;
            _shortName = string.Empty;
            _startedAt = 0f;
            _nextProbe = 0f;
            _overlayClearAt = -1f;
        }

        /// <summary>
        /// Tick does nothing for Idle, and Pending is true in any other phase.
        /// </summary>
        private enum Phase
        {
            /// <summary>No se viaja.</summary>
            Idle,
            /// <summary>Preguntando al destino, todavia en tu mundo.</summary>
            Preflight,
            /// <summary>Saliendo al menu para unirse al destino.</summary>
            Handoff,
            /// <summary>Cargando el mundo del destino.</summary>
            Travelling
        }
    }
}
