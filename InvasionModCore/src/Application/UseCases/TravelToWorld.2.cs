using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Travel;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>Outcome of a host click, for the caller's telemetry.</summary>
    public enum TravelRequestOutcome
    {
        Started,
        UnknownOwner,
        OwnWorld,
        NotInWorld
    }

    /// <summary>
    /// Travel by invasion needs no character screen: the join is automatic.
    ///
    /// It runs a PRE-FLIGHT against the destination before leaving, so a closed
    /// or incompatible host is found out while the player is still in his world.
    ///
    ///   1. Preflight - still in our world: ask Steam whether the destination
    ///      is open and on the same network version. If not, stay and say why.
    ///   2. Handoff   - the destination checked out: leave the world and join
    ///      with the token the probe returned.
    ///   3. Travelling- the overlay covers the fade to the other world; once we
    ///      are in it, say so and get out of the way.
    /// </summary>
    public sealed class TravelToWorld
    {
        /// <summary>Given up if the host stops announcing his world.</summary>
        public const float PreflightTimeout = 10f;

        /// <summary>How often the destination is re-checked while waiting.</summary>
        public const float ProbeInterval = 1f;

        /// <summary>Given up if the join or the loading does not finish in time.</summary>
        public const float HandoffTimeout = 30f;

        /// <summary>Grace before lifting the overlay once the join has started.</summary>
        public const float OverlayGrace = 0.75f;

        /// <summary>
        /// Seconds the failure message stays on the overlay; passed straight to ShowError.
        /// </summary>
        public const float ErrorSeconds = 9f;

        /// <summary>
        /// Idle means no trip is under way. Only Preflight can be cancelled, because Handoff has
        /// already asked the menu to leave the world.
        /// </summary>
        private enum Phase
        {
            Idle,
            Preflight,
            Handoff,
            Travelling
        }

        private readonly VisitSession _visit;
        private readonly INetworkGateway _network;
        private readonly ITravelGateway _travel;
        private readonly IMenuGateway _menu;
        private readonly ITravelView _view;
        private readonly IProgressionNotifier _notifier;
        private readonly IModLogger _log;
        private readonly IClock _clock;
        private readonly System.Func<int> _characterTier;

        private Phase _phase;
        private ulong _lobby;
        private object _joinToken;
        /// <summary>
        /// Set on Request and set again when Preflight turns into Handoff. It is not set again on
        /// reaching Travelling, so one HandoffTimeout covers the join and the loading together.
        /// </summary>
        private float _startedAt;
        /// <summary>
        /// Set to the request time, so the first Tick probes at once instead of waiting a full
        /// ProbeInterval.
        /// </summary>
        private float _nextProbe;
        private string _destinationName = string.Empty;
        private string _shortName = string.Empty;

        public bool Pending => _phase != Phase.Idle;

        /// <summary>
        /// -1 means no overlay lift is pending; only a positive value is acted on.
        /// </summary>
        private float _overlayClearAt = -1f;

        public TravelToWorld(
            VisitSession visit,
            INetworkGateway network,
            ITravelGateway travel,
            IMenuGateway menu,
            ITravelView view,
            IProgressionNotifier notifier,
            IModLogger log,
            IClock clock,
            System.Func<int> characterTier)
        {
            _visit = visit ?? throw new System.ArgumentNullException(nameof(visit));
            _characterTier = characterTier ?? throw new System.ArgumentNullException(nameof(characterTier));
            _network = network ?? throw new System.ArgumentNullException(nameof(network));
            _travel = travel ?? throw new System.ArgumentNullException(nameof(travel));
            _menu = menu ?? throw new System.ArgumentNullException(nameof(menu));
            _view = view ?? throw new System.ArgumentNullException(nameof(view));
            _notifier = notifier ?? throw new System.ArgumentNullException(nameof(notifier));
            _log = log ?? throw new System.ArgumentNullException(nameof(log));
            _clock = clock ?? throw new System.ArgumentNullException(nameof(clock));
        }

        /// <summary>
        /// Entry point, takes the lobby and the SteamID of its owner.
        /// </summary>
        public TravelRequestOutcome Request(ulong lobby, ulong owner, string label, string worldName)
        {
            // A zero owner means the lobby never gave up its owner, so there is no host to compare
            // against or travel to.
            if (owner == 0)
            {
                _log.Error($"No se puede viajar a '{label}': el host llego con SteamID 0. El lobby no entrego su propietario.");
                _view.ShowSearchStatus("Could not read the host of that world.");
                return TravelRequestOutcome.UnknownOwner;
            }

            ulong local = _travel.LocalUserId;
            if (local != 0 && local == owner)
            {
                _log.Warning($"No se puede uno unir a su propio mundo ('{label}').");
                _view.ShowSearchStatus("That world is yours. Press 'Allow invasion' so others can invade it.");
                return TravelRequestOutcome.OwnWorld;
            }

            // Travelling between worlds is only started from inside a world.
            if (!_travel.InWorld)
            {
                _log.Info("Viaje pedido desde el menu: se ignora, hay que estar en un mundo.");
                _view.ShowSearchStatus("Enter your own world first to travel.");
                _notifier.NotifyPlayer("You must be in your own world to travel to another.");
                return TravelRequestOutcome.NotInWorld;
            }

            // The search window is closed before the progress overlay replaces it.
            _view.CloseSearch();

            float now = _clock.Now;
            _lobby = lobby;
            _joinToken = null;
            // A null label becomes empty. The short name falls back to the label when no world
            // name came.
            _destinationName = label ?? string.Empty;
            _shortName = string.IsNullOrEmpty(worldName) ? _destinationName : worldName;
            _startedAt = now;
            _nextProbe = now;

            // Drops any overlay deadline left over from an earlier trip.
            _overlayClearAt = -1f;
            _phase = Phase.Preflight;
            _view.ShowProgress("Invading", _shortName, "Checking the host's world...");
            _notifier.NotifyPlayer($"Trying to invade {_shortName}...");

            // Nothing more than a Steam lookup until the destination answers,
            // so the host stays exactly where he is.
            _log.Info($"Intentando invadir '{label}': se comprueba el destino desde tu mundo, sin salir todavia.");
            return TravelRequestOutcome.Started;
        }

        /// <summary>
        /// Meant to be called every frame. Idle does nothing, so calling it with no trip is
        /// harmless.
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
        /// Escape gave up while the destination was only being checked. Nothing
        /// is committed at that point: the player is still exactly where he was.
        /// </summary>
        public bool Cancel()
        {
            // Past Preflight the world has already been left, so there is nothing to undo and
            // false is returned.
            if (_phase != Phase.Preflight)
            {
                return false;
            }

            _log.Info($"Viaje a '{_destinationName}' cancelado por el jugador (Esc).");
            Reset();
            _view.Clear();
            _notifier.NotifyPlayer("Trip cancelled.");
            return true;
        }

        /// <summary>
        /// Waits for the destination to answer with everything needed to land:
        /// an open world and the same network version.
        /// </summary>
        private void TickPreflight()
        {
            float now = _clock.Now;
            // Throttles probing to one per ProbeInterval.
            if (now < _nextProbe)
            {
                return;
            }

            // The next probe is scheduled before this one runs, so an "offline" answer waits a
            // full interval before asking again.
            _nextProbe = now + ProbeInterval;

            // A Steam that is not ready fails the trip at once; it is not retried.
            if (!_travel.MatchmakingReady)
            {
                Fail("Steam is not ready yet. Try again in a moment.");
                return;
            }

            DestinationStatus status = _travel.Probe(_lobby);

            if (!status.Online)
            {
                // The timeout is only checked on an offline answer. With probes one second apart
                // from 0, the probe at 10 s still waits and shows "0s"; the one at 11 s gives up.
                if (now - _startedAt > PreflightTimeout)
                {
                    FailTimeout(_shortName + " is no longer announcing a world. The host closed it.");
                    return;
                }

                // Clamped at zero, and "0" rounds: 7.6 s left shows as "8s".
                float left = System.Math.Max(0f, PreflightTimeout - (now - _startedAt));
                _view.ShowProgress("Invading", _shortName, "Waiting for the host to open the world... (" + left.ToString("0") + "s)");
                return;
            }

            int mine = _travel.LocalNetworkVersion;
            // Null means the versions are compatible; otherwise it is the reason text shown to the
            // player.
            string mismatch = NetworkVersionRule.Mismatch(status.NetworkVersion, mine);
            if (mismatch != null)
            {
                _log.Error($"Version de red incompatible con '{_destinationName}': host={status.NetworkVersion} local={mine} ({mismatch}).");
                Fail($"Cannot join: {mismatch}. Your game (network {mine}) and the host's ({status.NetworkVersion}) do not match.");
                return;
            }

            // The destination answered with an open world on the same network
            // version. Whether the join itself succeeds is only known at runtime,
            // so the handoff below keeps its timeout.
            _joinToken = status.JoinToken;

            // Only for the log; a password does not stop the preflight.
            string password = status.PasswordProtected ? " (pide clave)" : string.Empty;
            _log.Info($"Preflight OK para '{_destinationName}': el mundo '{status.ServerName}' esta abierto, {status.PlayerCount}/{status.PlayerLimit} jugadores, red {status.NetworkVersion}, tipo de servidor {status.ServerType}{password}.");
            _view.ShowProgress("Invading", _shortName, status.PasswordProtected ? "Opening the host's world, it will ask for the password..." : "Opening the host's world...");

            // From here the trip can no longer be cancelled, and the timeout restarts from the
            // moment of leaving.
            _phase = Phase.Handoff;
            _startedAt = now;

            // Leave first; the join is attempted on the following ticks.
            _menu.LeaveWorld();
        }

        private void TickHandoff()
        {
            float now = _clock.Now;
            // The same limit keeps running through Travelling, because _startedAt is not reset
            // there.
            if (now - _startedAt > HandoffTimeout)
            {
                FailTimeout("The menu did not appear in time.");
                return;
            }

            // False means the join cannot happen yet. It is tried again on every Tick, with no
            // throttle, until it succeeds or the timeout hits.
            if (!_travel.TryJoin(_joinToken))
            {
                return;
            }

            _log.Info($"Conectando con '{_destinationName}' (union automatica, sin pantalla de personaje).");
            _phase = Phase.Travelling;

            // If the join starts at 12.0 s, the overlay lifts at 12.75 s, unless arrival clears it
            // first.
            _overlayClearAt = now + OverlayGrace;
        }

        /// <summary>
        /// The arrival is taken from the game state. A timeout still covers a
        /// join that never completes.
        /// </summary>
        private void TickTravelling()
        {
            // Arrival is read from the game state, not from any callback.
            if (_travel.InWorld)
            {
                // Capture everything the messages need BEFORE Reset, which wipes _shortName
                string arrivedShort = _shortName;
                string arrivedName = _destinationName;

                // Reset runs first so Pending is already false when the visit is marked and the
                // host is told.
                Reset();

                // The tier is read after arrival, from the character that actually landed.
                int tier = _characterTier();
                _visit.MarkInvader(tier);
                // Anuncia la invasion al host de ese mundo, rango incluido.
                _network.AnnounceInvader(tier);

                _view.Clear();
                _log.Info($"Llegaste a '{arrivedName}'.");
                _notifier.NotifyPlayer($"You arrived at '{arrivedShort}'.");
                return;
            }

            float now = _clock.Now;
            // If the world was left at 20 s, this gives up on the first Tick after 50 s, even if
            // the join only started at 25 s.
            if (now - _startedAt > HandoffTimeout)
            {
                FailTimeout("The loading did not finish.");
                return;
            }

            // -1 disables the lift. Arrival clears the view on its own anyway.
            if (_overlayClearAt > 0f && now >= _overlayClearAt)
            {
                _overlayClearAt = -1f;
                _view.Clear();
            }
        }

        private void FailTimeout(string detail)
        {
            Fail(detail + " The trip was cancelled.");
        }

        private void Fail(string message)
        {
            _log.Warning($"Viaje a '{_destinationName}' cancelado: {message}");
            // Kept before Reset, which empties _shortName, so the error still names the world.
            string name = _shortName;
            Reset();
            _view.ShowError(name, message, ErrorSeconds);
            _notifier.NotifyPlayer($"Could not join {name}. {message}");
        }

        /// <summary>
        /// Returns every field to its idle value. It does not touch the view; callers clear it or
        /// show the error themselves.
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
    }
}
