/*
 * Drives the invader's way out of a foreign world as a small state machine. It waits in Waiting
 * until a delay set by the reason passes, then sits in AwaitingMenu after leaving until the home
 * world opens or a timeout gives up. Returns are requested after a local death, a host-death
 * notice or an expulsion notice, and both notices are first checked with GateAuthority so that
 * only the current host's peer is obeyed. Request settles streak, reward and banner at once, while
 * Tick, called every frame on the game thread, moves the phases on. The curtain properties read
 * the same phase and clock, so the UI can fade in over the last FadeDuration seconds of the wait.
 */
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Vuelta a casa del invasor: cortina y pequeña pausa, fuera del mundo ajeno
    /// y, cuando ya se está fuera, a su propio mundo. Cubre el final de la
    /// invasión (invasor muerto, víctima por la palabra del host, expulsión).
    /// </summary>
    public sealed class ReturnHome
    {
        /// <summary>Espera tras la muerte del invasor antes de salir.</summary>
        public const float DeathDelay = 4f;

        /// <summary>Espera tras la victoria o la caída del host antes de saltar;
        /// la cortina se funde en los últimos segundos.</summary>
        public const float VictoryDelay = 9f;

        /// <summary>Espera tras la expulsión antes de salir.</summary>
        public const float ExpelDelay = 7f;

        /// <summary>Fundido de la cortina antes de saltar.</summary>
        public const float FadeDuration = 2.5f;

        /// <summary>Si el juego no pasa al menú en este tiempo, se rinde y avisa.</summary>
        public const float MenuTimeout = 30f;

        /// <summary>Mensaje cuando no se encontró a dónde volver.</summary>
        public const string NoHomeMessage =
            "Your world could not be found to return to. Pick it in the world list.";

        /// <summary>Mensaje cuando el juego no llegó a mostrar el menú.</summary>
        public const string MenuTimeoutMessage =
            "Could not return to your world: the menu did not appear in time. Pick it in the world list.";

        private readonly VisitSession _visit;
        private readonly ISessionContext _context;
        private readonly IMenuGateway _menu;
        private readonly IHomeWorldGateway _home;
        private readonly IProgressionNotifier _notifier;
        private readonly IModLogger _log;
        private readonly IClock _clock;
        /// <summary>
        /// Reward, streak and covenant collaborators are optional; every use goes through ?. or a
        /// null check, so a missing one is simply skipped.
        /// </summary>
        private readonly GrantInvasionReward _reward;
        private readonly InvaderStreak _streak;
        private readonly CovenantProgress _covenants;

        /// <summary>
        /// Idle means nothing is pending; Waiting means still in the foreign world until _leaveAt;
        /// AwaitingMenu means LeaveWorld has been called and each tick tries to reach the home
        /// world or show an error.
        /// </summary>
        private enum Phase { Idle, Waiting, AwaitingMenu }

        private Phase _phase = Phase.Idle;
        /// <summary>
        /// Only meaningful while not Idle; Reset does not clear it, but every curtain property
        /// checks the phase before reading it.
        /// </summary>
        private ReturnHomeReason _reason = ReturnHomeReason.InvaderDied;
        /// <summary>
        /// False only for an expelled visitor who is not the invader, who is shown an error in the
        /// menu instead of being sent home.
        /// </summary>
        private bool _goHome;
        /// <summary>
        /// Set when an invader is expelled, and kept across Reset; it is consumed either by
        /// TakeArrivalNotice or by being merged into the no-home error.
        /// </summary>
        private string _arrivalNotice;
        /// <summary>
        /// Reward text fixed at request time, which survives the end of the return until
        /// TakePendingReward reads it.
        /// </summary>
        private string _pendingReward;

        /// <summary>
        /// Subtítulo de la cortina mientras se vuelve a casa.
        /// </summary>
        public const string ReturningSubtitle = "You will be returned to your world...";
        /// <summary>
        /// Clock time when Waiting ends, computed as Now plus DelayFor(reason) in Begin.
        /// </summary>
        private float _leaveAt;
        /// <summary>
        /// Clock time when LeaveWorld was called; the MenuTimeout is counted from here.
        /// </summary>
        private float _leftAt;
        /// <summary>
        /// Expulsion text for the menu error shown to a visitor who is not sent home; never null,
        /// since both Reset and OnExpelled store empty instead.
        /// </summary>
        private string _expelReason = string.Empty;

        /// <param name="notifier">Los banners y el aviso de la expulsión.</param>
        /// <param name="reward">Premio de la invasión; null en las pruebas del cableado.</param>
        /// <param name="streak">Racha de invasiones; null en las pruebas del cableado.</param>
        /// <param name="covenants">Tokens de pacto por la palabra del host; null en
        /// las pruebas del cableado.</param>
        public ReturnHome(
            VisitSession visit, ISessionContext context,
            IMenuGateway menu, IHomeWorldGateway home,
            IProgressionNotifier notifier, IModLogger log, IClock clock,
            GrantInvasionReward reward = null, InvaderStreak streak = null,
            CovenantProgress covenants = null)
        {
            // Only these last three may be null; every other dependency throws
            // ArgumentNullException, so a half-wired instance fails at construction rather than at
            // the first tick.
            _covenants = covenants;
            _visit = visit ?? throw new System.ArgumentNullException(nameof(visit));
            _context = context ?? throw new System.ArgumentNullException(nameof(context));
            _menu = menu ?? throw new System.ArgumentNullException(nameof(menu));
            _home = home ?? throw new System.ArgumentNullException(nameof(home));
            _notifier = notifier ?? throw new System.ArgumentNullException(nameof(notifier));
            _log = log ?? throw new System.ArgumentNullException(nameof(log));
            _clock = clock ?? throw new System.ArgumentNullException(nameof(clock));
            _reward = reward;
            _streak = streak;
        }

        /// <summary>
        /// Hay un regreso en marcha, desde que se pide hasta que se resuelve en el menú.
        /// </summary>
        public bool Pending => _phase != Phase.Idle;

        /// <summary>
        /// True mientras se invade un mundo ajeno.
        /// </summary>
        public bool KeepsEquipmentOnDeath => IsInvading;

        /// <summary>Está esperando a salir con la cortina puesta.</summary>
        public bool IsProtected => _phase == Phase.Waiting && HasCurtain(_reason);

        /// <summary>
        /// Opacidad de la cortina: 0 sin cortina, 1 mientras se espera el menú.
        /// </summary>
        public float CurtainAlpha
        {
            get
            {
                // Idle and invader death both give 0, so a death return runs its wait with no
                // overlay at all.
                if (_phase == Phase.Idle || !HasCurtain(_reason)) return 0f;
                if (_phase == Phase.AwaitingMenu) return 1f;
                // Ramps from 0 to 1 over the last FadeDuration seconds before _leaveAt: a victory
                // requested at t=100 gives _leaveAt 109, so at t=107.75 alpha is
                // (107.75-106.5)/2.5 = 0.5, and earlier times go negative and clamp to 0.
                float alpha = (_clock.Now - (_leaveAt - FadeDuration)) / FadeDuration;
                return alpha <= 0f ? 0f : (alpha >= 1f ? 1f : alpha);
            }
        }

        public string CurtainTitle
        {
            get
            {
                // The title shows only once the fade has begun, so it appears together with the
                // curtain.
                if (CurtainAlpha <= 0f) return null;
                switch (_reason)
                {
                    case ReturnHomeReason.KilledHost: return "Victory";
                    // _goHome is true for an expelled invader and false for an expelled visitor
                    // who only leaves the world.
                    case ReturnHomeReason.Expelled: return _goHome ? "Sent back to your world" : "Expelled from the world";
                    // In practice this is HostDied, since InvaderDied has no curtain and never
                    // gets past the alpha check.
                    default: return "The invasion is over";
                }
            }
        }

        public string CurtainSubtitle
            => CurtainAlpha > 0f && (_reason != ReturnHomeReason.Expelled || _goHome) ? ReturningSubtitle : null;

        private static bool HasCurtain(ReturnHomeReason reason)
            => reason != ReturnHomeReason.InvaderDied;

        /// <summary>
        /// Both KilledHost and HostDied fall to VictoryDelay; for example a death waits 4 s and an
        /// expulsion 7 s before leaving.
        /// </summary>
        private static float DelayFor(ReturnHomeReason reason)
        {
            switch (reason)
            {
                case ReturnHomeReason.InvaderDied: return DeathDelay;
                case ReturnHomeReason.Expelled: return ExpelDelay;
                default: return VictoryDelay;
            }
        }

        /// <summary>
        /// A host, or a visitor in a foreign world who is not the invader, never counts; this gates
        /// every Request and KeepsEquipmentOnDeath.
        /// </summary>
        private bool IsInvading => !_context.IsHost && _visit.InForeignWorld && _visit.IsInvader;

        /// <summary>Texto y estilo del anuncio para cada motivo.</summary>
        public static Banner BannerFor(
            ReturnHomeReason reason, string hostName = null, string reward = null,
            string covenantLine = null, string slainBy = null)
        {
            // Only KilledHost uses the reward and covenant line, only HostDied uses the host name,
            // and Expelled falls through to the invader-died banner.
            switch (reason)
            {
                case ReturnHomeReason.KilledHost:
                    return Banner.HostSlain(reward, covenantLine);
                case ReturnHomeReason.HostDied:
                    return Banner.HostFallen(hostName, true);
                default:
                    return Banner.InvaderDied(slainBy);
            }
        }

        /// <summary>Texto que lleva la pantalla de expulsión.</summary>
        public static string ExpelledMessage(string reason, bool goHome)
            => (goHome ? "The host sends you back to your world: " : "The host expels you from their world: ")
                + Reason(reason);

        /// <summary>
        /// Frase con la que se recibe en su mundo a un invasor que llega expulsado.
        /// </summary>
        public static string ArrivalNotice(string reason)
            => "You were sent back to your world because " + Reason(reason);

        /// <summary>
        /// A null or empty reason gets a default phrase, and a period is always appended, so
        /// callers pass the reason without final punctuation.
        /// </summary>
        private static string Reason(string reason)
            => (string.IsNullOrEmpty(reason) ? "you did not follow the rules of their world" : reason) + ".";

        /// <summary>
        /// Pide el regreso a casa del invasor. False si no procede: ya hay uno en
        /// marcha o no se está en un mundo ajeno como invasor.
        /// </summary>
        public bool Request(ReturnHomeReason reason)
            => Request(reason, null, null);

        /// <summary>
        /// Muerte del invasor, con quién firmó el golpe para el anuncio.
        /// </summary>
        public bool RequestAfterDeath(string slainBy)
            => Request(ReturnHomeReason.InvaderDied, null, slainBy);

        /// <summary>
        /// Refused when a return is already pending or the player is not invading, so a repeated
        /// end notice cannot count the streak or grant the reward twice.
        /// </summary>
        private bool Request(ReturnHomeReason reason, string hostName, string slainBy = null)
        {
            if (_phase != Phase.Idle || !IsInvading) return false;
            // Begin runs first, so the phase has left Idle before the streak, reward and banner
            // side effects happen.
            Begin(reason, goHome: true);
            // HostDied touches neither streak counter.
            if (reason == ReturnHomeReason.KilledHost) _streak?.OnVictory();
            else if (reason == ReturnHomeReason.InvaderDied) _streak?.OnDefeat();
            // El premio y el banner se deciden al pedir el fin, no al acabar el fundido.
            string reward = reason == ReturnHomeReason.KilledHost ? _reward?.Execute() : null;
            // Any reason other than KilledHost stores null here, replacing a reward left unread
            // from an earlier return.
            _pendingReward = reward;
            string covenantLine = null;
            if (reason == ReturnHomeReason.KilledHost)
            {
                // A failing covenant update is only logged, leaving covenantLine null, so the
                // victory banner is still shown.
                try { covenantLine = _covenants?.OnHostSlain(hostName); }
                catch (System.Exception e) { _log.Error("No se pudo sumar el token del pacto: " + e); }
            }
            _notifier.ShowBanner(BannerFor(reason, hostName, reward, covenantLine, slainBy));
            return true;
        }

        /// <summary>Premio de la victoria pendiente de llevar al material entrante, si lo hay.</summary>
        public string TakePendingReward()
        {
            // Hands the reward out at most once; a second call gets null until another victory.
            string reward = _pendingReward;
            _pendingReward = null;
            return reward;
        }

        /// <summary>
        /// Muerte del anfitrión, aceptada solo si la avisa el propio host. Si el
        /// golpe lo dio este jugador, es su victoria.
        /// </summary>
        public GateAuthorityVerdict OnHostDied(long sender, long serverPeer, long localPeer, long killerPeer, string hostName)
        {
            // A notice received while this machine is the host is ignored silently, and one from a
            // peer other than serverPeer is logged and ignored; only the rest go on.
            var verdict = GateAuthority.Decide(_context.IsHost, sender, serverPeer);
            if (verdict == GateAuthorityVerdict.LocalIsHost) return verdict;
            if (verdict == GateAuthorityVerdict.NotFromServer)
            {
                _log.Warning(
                    "Aviso de muerte del host ignorado: vino del peer " + sender
                    + " y el host de este mundo es " + serverPeer + ".");
                return verdict;
            }
            // Victory only when a non-zero killer equals this peer; killerPeer 0 always yields
            // HostDied, even if localPeer is also 0.
            var reason = killerPeer != 0 && killerPeer == localPeer
                ? ReturnHomeReason.KilledHost
                : ReturnHomeReason.HostDied;
            // When Request refuses (a return is already running, or this player is not the
            // invader), the host's fall is still announced, passing whether a return is pending.
            if (!Request(reason, hostName))
            {
                _notifier.ShowBanner(Banner.HostFallen(hostName, Pending));
            }
            return verdict;
        }

        /// <summary>
        /// Shared by Request and OnExpelled; the deadline comes from the clock, so an expulsion at
        /// t=50 leaves at t=57.
        /// </summary>
        private void Begin(ReturnHomeReason reason, bool goHome)
        {
            _reason = reason;
            _goHome = goHome;
            _leaveAt = _clock.Now + DelayFor(reason);
            _phase = Phase.Waiting;
            _log.Info("Vuelta a casa pedida (" + reason + "). Se sale del mundo ajeno en unos segundos.");
        }

        /// <summary>
        /// El host expulsa a este jugador, aceptado solo si lo avisa el propio
        /// host. Se avisa al jugador y, si está en un mundo ajeno, se sale de él;
        /// el invasor vuelve además a su mundo.
        /// </summary>
        public GateAuthorityVerdict OnExpelled(long sender, long serverPeer, string reason)
        {
            // Same authority check as OnHostDied: only the host's own peer can expel this player.
            var verdict = GateAuthority.Decide(_context.IsHost, sender, serverPeer);
            if (verdict == GateAuthorityVerdict.LocalIsHost) return verdict;
            if (verdict == GateAuthorityVerdict.NotFromServer)
            {
                _log.Warning(
                    "Aviso de expulsion ignorado: vino del peer " + sender
                    + " y el host de este mundo es " + serverPeer + ".");
                return verdict;
            }

            _log.Warning("El host nos echa: " + reason);
            // Expulsion also applies to a visitor who is not the invader; both are told, but only
            // the invader gets an arrival notice and is sent home.
            bool invading = _visit.IsInvader;
            _arrivalNotice = invading ? ArrivalNotice(reason) : null;
            _notifier.NotifyPlayer(ExpelledMessage(reason, invading));
            // A return already pending keeps its own reason and delay; the player is still
            // notified and the arrival notice is still replaced.
            if (_phase == Phase.Idle && _visit.InForeignWorld)
            {
                Begin(ReturnHomeReason.Expelled, goHome: invading);
                // Stored after Begin, and null becomes empty, so ExpelledMessage later falls back
                // to its default phrase.
                _expelReason = reason ?? string.Empty;
            }
            return verdict;
        }

        /// <summary>Texto de la expulsión a mostrar en el primer menú, si lo hay.</summary>
        public string TakeArrivalNotice()
        {
            string notice = _arrivalNotice;
            _arrivalNotice = null;
            return notice;
        }

        /// <summary>Comprueba el estado del regreso. Llamarlo desde el hilo del juego.</summary>
        public void Tick()
        {
            // Idle does nothing, so calling this every frame costs almost nothing outside a
            // return.
            switch (_phase)
            {
                case Phase.Waiting: TickWaiting(); break;
                case Phase.AwaitingMenu: TickAwaitingMenu(); break;
            }
        }

        private void TickWaiting()
        {
            // If the player leaves the foreign world some other way during the wait, the return is
            // cancelled without calling LeaveWorld.
            if (!_visit.InForeignWorld)
            {
                _log.Info("Vuelta a casa cancelada: ya no se esta en el mundo ajeno.");
                Reset();
                return;
            }
            float now = _clock.Now;
            if (now < _leaveAt) return;

            _log.Info("Saliendo del mundo ajeno para volver a casa (" + _reason + ").");
            // The phase changes before LeaveWorld, so the next tick waits for the menu instead of
            // leaving again.
            _phase = Phase.AwaitingMenu;
            _leftAt = now;
            _menu.LeaveWorld();
        }

        private void TickAwaitingMenu()
        {
            // Gives up MenuTimeout seconds after LeaveWorld; _goHome is copied before Reset clears
            // it, so only a return meant to go home shows the timeout error.
            if (_clock.Now - _leftAt > MenuTimeout)
            {
                _log.Error("Vuelta a casa cancelada: el menu no aparecio a tiempo.");
                bool goingHome = _goHome;
                Reset();
                if (goingHome) _menu.TryShowConnectionError(MenuTimeoutMessage);
                return;
            }

            // Expelled visitor who is not going home: the error is retried every tick until the
            // menu accepts it, and only then does the return end.
            if (!_goHome)
            {
                if (_menu.TryShowConnectionError(ExpelledMessage(_expelReason, false)))
                    Reset();
                return;
            }

            // MenuNotReady keeps AwaitingMenu, so the next tick tries again; Started and
            // NoHomeWorld both fall through to Reset.
            switch (_home.TryStartHome())
            {
                case HomeStartResult.MenuNotReady:
                    return;
                case HomeStartResult.Started:
                    _log.Info("Abriendo el mundo propio.");
                    break;
                case HomeStartResult.NoHomeWorld:
                    _log.Warning("Vuelta a casa sin destino: no se encontro el mundo propio. Se queda en el menu.");
                    // Any pending arrival notice is put in front of the no-home message and then
                    // cleared, so it is not shown a second time.
                    _menu.TryShowConnectionError(_arrivalNotice == null ? NoHomeMessage : _arrivalNotice + " " + NoHomeMessage);
                    _arrivalNotice = null;
                    break;
            }
            Reset();
        }

        /// <summary>
        /// Leaves _reason, _pendingReward and _arrivalNotice untouched; the last two are consumed
        /// by their Take methods.
        /// </summary>
        private void Reset()
        {
            _phase = Phase.Idle;
            _goHome = false;
            _expelReason = string.Empty;
            _leaveAt = 0f;
            _leftAt = 0f;
        }
    }
}
