using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    // The invader's way back, and the host's way of expelling one.
    public sealed class ReturnHome
    {
        /// <summary>
        /// The delays are in clock seconds, measured from the request to leaving the world.
        /// </summary>
        public const float DeathDelay = 4f;
        public const float VictoryDelay = 9f;
        public const float ExpelDelay = 7f;
        // The screen goes black during the last seconds and stays black until the home menu
        // is open.
        public const float FadeDuration = 2.5f;
        public const float MenuTimeout = 30f;

        public const string NoHomeMessage = "Your world could not be found to return to. Pick it in the world list.";

        public const string MenuTimeoutMessage =
            "Could not return to your world: the menu did not appear in time. Pick it in the world list.";

        /// <summary>
        /// Idle, then Waiting until _leaveAt, then AwaitingMenu once the world is left, then Idle
        /// again after Reset.
        /// </summary>
        private enum Phase { Idle, Waiting, AwaitingMenu }

        private readonly VisitSession _visit;
        private readonly ISessionContext _context;
        private readonly IMenuGateway _menu;
        private readonly IHomeWorldGateway _home;
        private readonly IProgressionNotifier _notifier;
        private readonly IModLogger _log;
        private readonly IClock _clock;
        private readonly GrantInvasionReward _reward;

        private Phase _phase = Phase.Idle;
        private ReturnHomeReason _reason;
        private bool _goHome;
        private string _expelReason = string.Empty;
        private string _arrivalNotice;
        private string _pendingReward;
        private float _leaveAt;
        private float _leftAt;

        // Shown while the screen is black between "the world goes" and "the home world is open".
        public const string ReturningSubtitle = "You will be returned to your world...";

        // With a null reward policy no reward is granted. A missing reward never stops the return home.
        public ReturnHome(VisitSession visit, ISessionContext context, IMenuGateway menu, IHomeWorldGateway home,
                          IProgressionNotifier notifier, IModLogger log, IClock clock,
                          GrantInvasionReward reward = null)
        {
            _visit = visit ?? throw new ArgumentNullException("visit");
            _context = context ?? throw new ArgumentNullException("context");
            _menu = menu ?? throw new ArgumentNullException("menu");
            _home = home ?? throw new ArgumentNullException("home");
            _notifier = notifier ?? throw new ArgumentNullException("notifier");
            _log = log ?? throw new ArgumentNullException("log");
            _clock = clock ?? throw new ArgumentNullException("clock");
            _reward = reward;
        }

        public bool Pending => _phase != Phase.Idle;

        // The one place that asks whether a death keeps the equipment: only while invading.
        public bool KeepsEquipmentOnDeath => IsInvading;

        // True while a return home with a curtain is waiting to leave the world.
        public bool IsProtected => _phase == Phase.Waiting && HasCurtain(_reason);

        /// <summary>
        /// The enum's default value has no curtain, so a request with that reason leaves the screen
        /// untouched.
        /// </summary>
        static bool HasCurtain(ReturnHomeReason reason) => reason != default(ReturnHomeReason);

        // How long the player is left where they are, before leaving the world.
        static float DelayFor(ReturnHomeReason reason)
        {
            switch (reason)
            {
                case ReturnHomeReason.InvaderDied: return DeathDelay;
                case ReturnHomeReason.Expelled: return ExpelDelay;
                // Every reason other than a death or an expulsion waits the victory delay,
                // including HostDied.
                default: return VictoryDelay;
            }
        }

        bool IsInvading => !_context.IsHost && _visit.InForeignWorld && _visit.IsInvader;

        public static string Message(ReturnHomeReason reason, string hostName = null)
        {
            switch (reason)
            {
                case ReturnHomeReason.KilledHost:
                    return "You killed the host. Returning to your world...";
                case ReturnHomeReason.HostDied:
                    return HostDiedNotice(hostName) + " Returning to your world...";
                default:
                    return "You died. Returning to your world...";
            }
        }

        // One message for every path into an expulsion. The wording depends on where the player goes.
        public static string ExpelledMessage(string reason, bool goHome)
        {
            return (goHome ? "The host sends you back to your world: " : "The host expels you from their world: ") + Reason(reason);
        }

        public static string ArrivalNotice(string reason)
        {
            return "You were sent back to your world because " + Reason(reason);
        }

        static string Reason(string reason)
        {
            return (string.IsNullOrEmpty(reason) ? "you did not follow the rules of their world" : reason) + ".";
        }

        // The name is the host's, who left the world, not the killer's.
        public static string HostDiedNotice(string hostName)
        {
            return (string.IsNullOrEmpty(hostName) ? "The host" : "The host " + hostName) + " has died. The invasion is over.";
        }

        // Called where the death is decided. Starts the wait before leaving the world.
        public bool Request(ReturnHomeReason reason)
        {
            return Request(reason, null);
        }

        bool Request(ReturnHomeReason reason, string hostName)
        {
            // A second request while one is pending is refused, and so is any request outside an
            // invasion. The caller gets false and falls back to its own message.
            if (_phase != Phase.Idle || !IsInvading) return false;

            Begin(reason, true);

            // The reward is granted now, not with the return.
            string reward = reason == ReturnHomeReason.KilledHost && _reward != null ? _reward.Execute() : null;
            // Stored so the arrival message can name it. It is consumed only through
            // TakePendingReward.
            _pendingReward = reward;

            _notifier.NotifyPlayer(Message(reason, hostName) + (reward == null ? string.Empty : " Reward: " + reward + ", delivered when you arrive at your world."));
            return true;
        }

        // The reward's name, taken once by whichever message presents it.
        public string TakePendingReward()
        {
            string reward = _pendingReward;
            _pendingReward = null;
            return reward;
        }

        // The host dying is the end of the invasion, and the invader goes home.
        public GateAuthorityVerdict OnHostDied(long sender, long serverPeer, long localPeer, long killerPeer, string hostName)
        {
            // Only the host of this world may announce this.
            GateAuthorityVerdict verdict = GateAuthority.Decide(_context.IsHost, sender, serverPeer);
            // On the host itself the notice is not acted on and nothing is logged.
            if (verdict == GateAuthorityVerdict.LocalIsHost) return verdict;
            if (verdict != GateAuthorityVerdict.Accepted)
            {
                _log.Warning("Aviso de muerte del host ignorado: vino del peer " + sender + " y el host de este mundo es " + serverPeer + ".");
                return verdict;
            }

            // The wording is settled here, not at the presentation.
            var reason = killerPeer != 0 && killerPeer == localPeer
                ? ReturnHomeReason.KilledHost
                : ReturnHomeReason.HostDied;

            if (!Request(reason, hostName))
                _notifier.NotifyPlayer(Pending ? Message(ReturnHomeReason.HostDied, hostName) : HostDiedNotice(hostName));
            return verdict;
        }

        void Begin(ReturnHomeReason reason, bool goHome)
        {
            _reason = reason;
            _goHome = goHome;
            // Example: a death requested at clock 100 leaves the world at 104.
            _leaveAt = _clock.Now + DelayFor(reason);
            _phase = Phase.Waiting;
            _log.Info("Vuelta a casa pedida (" + reason + "). Se sale del mundo ajeno en unos segundos.");
        }

        // The host expelling this player from their world.
        public GateAuthorityVerdict OnExpelled(long sender, long serverPeer, string reason)
        {
            GateAuthorityVerdict verdict = GateAuthority.Decide(_context.IsHost, sender, serverPeer);
            if (verdict == GateAuthorityVerdict.LocalIsHost) return verdict;
            if (verdict != GateAuthorityVerdict.Accepted)
            {
                _log.Warning("Aviso de expulsion ignorado: vino del peer " + sender + " y el host de este mundo es " + serverPeer + ".");
                return verdict;
            }

            _log.Warning("El host nos echa: " + reason);

            // The wording is decided by what happens to the player: only an invader is sent home.
            bool goHome = _visit.IsInvader;
            // Stored even when a return is already pending. The notice stays until it is taken or
            // the home world turns out to be missing.
            _arrivalNotice = goHome ? ArrivalNotice(reason) : null;

            _notifier.NotifyPlayer(ExpelledMessage(reason, goHome));

            // Only the first expulsion starts a wait, and only while in a foreign world. Later
            // ones just show their message.
            if (_phase == Phase.Idle && _visit.InForeignWorld)
            {
                Begin(ReturnHomeReason.Expelled, goHome);
                // Set after Begin so that the text shown later on the menu uses this reason.
                _expelReason = reason ?? string.Empty;
            }

            return verdict;
        }

        public string TakeArrivalNotice()
        {
            string notice = _arrivalNotice;
            _arrivalNotice = null;
            return notice;
        }

        public void Tick()
        {
            switch (_phase)
            {
                case Phase.Waiting:
                    TickWaiting();
                    break;

                case Phase.AwaitingMenu:
                    TickAwaitingMenu();
                    break;
            }
        }

        void TickWaiting()
        {
            // Leaving the foreign world by any other route cancels the return, so LeaveWorld is
            // never called from home.
            if (!_visit.InForeignWorld)
            {
                _log.Info("Vuelta a casa cancelada: ya no se esta en el mundo ajeno.");
                Reset();
                return;
            }

            float now = _clock.Now;
            if (now < _leaveAt) return;

            _log.Info("Saliendo del mundo ajeno para volver a casa (" + _reason + ").");
            _phase = Phase.AwaitingMenu;
            // Starts the menu timeout from the moment of leaving, not from the request.
            _leftAt = now;
            _menu.LeaveWorld();
        }

        void TickAwaitingMenu()
        {
            // Past the window, announce it and give up instead of waiting for ever.
            if (_clock.Now - _leftAt > MenuTimeout)
            {
                _log.Error("Vuelta a casa cancelada: el menu no aparecio a tiempo.");
                // Read before Reset, because Reset clears it.
                bool home = _goHome;
                Reset();
                if (home) _menu.TryShowConnectionError(MenuTimeoutMessage);
                return;
            }

            if (!_goHome)
            {
                // Nowhere to go, so the destination is the menu itself.
                if (_menu.TryShowConnectionError(ExpelledMessage(_expelReason, false)))
                    Reset();
                return;
            }

            HomeStartResult result = _home.TryStartHome();
            switch (result)
            {
                case HomeStartResult.MenuNotReady:
                    // Stays in AwaitingMenu and tries again on the next tick, still inside the
                    // timeout.
                    return;

                case HomeStartResult.Started:
                    _log.Info("Abriendo el mundo propio.");
                    break;

                case HomeStartResult.NoHomeWorld:
                    _log.Warning("Vuelta a casa sin destino: no se encontro el mundo propio. Se queda en el menu.");
                    _menu.TryShowConnectionError(_arrivalNotice == null
                        ? NoHomeMessage
                        : _arrivalNotice + " " + NoHomeMessage);
                    // Cleared once it has been shown with the error, so it is not shown again on
                    // arrival.
                    _arrivalNotice = null;
                    break;
            }

            Reset();
        }

        void Reset()
        {
            _phase = Phase.Idle;
            _goHome = false;
            _expelReason = string.Empty;
            _leaveAt = 0f;
            _leftAt = 0f;
        }

        // From the start of the waiting window the screen goes black for the last seconds of it
        // and stays black while waiting for the menu. Before those seconds the scene stays readable.
        public float CurtainAlpha
        {
            get
            {
                if (_phase == Phase.Idle || !HasCurtain(_reason)) return 0f;
                if (_phase == Phase.AwaitingMenu) return 1f;

                // Example: with _leaveAt at 109, alpha is 0 up to 106.5, 0.5 at 107.75, and 1 from
                // 109 on.
                float start = _leaveAt - FadeDuration;
                float t = (_clock.Now - start) / FadeDuration;
                return t <= 0f ? 0f : (t >= 1f ? 1f : t);
            }
        }

        public string CurtainTitle
        {
            get
            {
                if (CurtainAlpha <= 0f) return null;
                switch (_reason)
                {
                    case ReturnHomeReason.KilledHost: return "Victory";
                    case ReturnHomeReason.Expelled: return _goHome ? "Sent back to your world" : "Expelled from the world";
                    default: return "The invasion is over";
                }
            }
        }

        // Only where nothing else already names the destination: an expulsion has its message,
        // and speaking again over it would cover the one text there is to read.
        public string CurtainSubtitle
        {
            get
            {
                if (CurtainAlpha <= 0f) return null;
                // A non-invader who is expelled is not going home, so the returning text would be
                // wrong.
                return _reason == ReturnHomeReason.Expelled && !_goHome ? null : ReturningSubtitle;
            }
        }
    }
}
