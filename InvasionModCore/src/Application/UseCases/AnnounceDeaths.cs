// Reporting a death tells the leader, and the leader tells everyone. Born from two deaths that happened without anyone noticing.

using System;
using System.Collections.Generic;
using InvasionMod.Core.Domain.Visit;
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Core.Application.UseCases
{
    public sealed class AnnounceDeaths
    {
        /// <summary>
        /// At most one HUD message per 2 seconds. Deaths that arrive faster wait in _pending.
        /// </summary>
        public const float SecondsPerMessage = 2f;

        private readonly ISessionContext _session;
        private readonly INetworkGateway _network;
        private readonly IProgressionNotifier _notifier;
        private readonly IModLogger _log;
        private readonly IClock _clock;

        /// <summary>
        /// Starts at 0, so the first message after construction or Clear shows at once.
        /// </summary>
        private float _nextAt;

        private readonly Queue<string> _pending = new Queue<string>();

        public AnnounceDeaths(ISessionContext session, INetworkGateway network,
            IProgressionNotifier notifier, IModLogger log, IClock clock)
        {
            _session = session ?? throw new ArgumentNullException("session");
            _network = network ?? throw new ArgumentNullException("network");
            _notifier = notifier ?? throw new ArgumentNullException("notifier");
            _log = log ?? throw new ArgumentNullException("log");
            _clock = clock ?? throw new ArgumentNullException("clock");
        }

        public static string Message(string who)
        {
            return (string.IsNullOrEmpty(who) ? "Someone" : who) + " has died.";
        }

        /// <summary>
        /// The message a kill becomes, followed by its reward line.
        /// </summary>
        public static string KillMessage(string who, string reward)
        {
            return "You killed " + (string.IsNullOrEmpty(who) ? "a player" : who) + ". " + reward;
        }

        public int PendingCount => _pending.Count;

        /// <summary>
        /// Called where the game registers a death this client actually suffered, before the respawn.
        /// </summary>
        public bool ReportLocalDeath(string playerName, long killerPeer = 0)
        {
            // The host never broadcasts its own death through this path. The return value says
            // whether a broadcast was sent.
            if (_session.IsHost)
            {
                return false;
            }

            _network.BroadcastPlayerDied(playerName ?? string.Empty, killerPeer);
            return true;
        }

        /// <summary>
        /// A death broadcast by another peer, turned into the message the HUD shows.
        /// </summary>
        public bool OnPlayerDied(long sender, long localPeer, string playerName, string reward = null)
        {
            // A peer's own broadcast echoed back is ignored, so a client never announces its own
            // death twice.
            if (sender == localPeer)
            {
                return false;
            }

            string message = reward == null ? Message(playerName) : KillMessage(playerName, reward);
            _log.Info("Muerte en la sesion: " + message + " (peer " + sender + ").");
            // Tick runs right away, so a message shows immediately when the pace allows. Otherwise
            // it waits for the HUD's next Tick.
            _pending.Enqueue(message);
            Tick();
            return true;
        }

        /// <summary>
        /// Called from the HUD's Update, where the pace is still this app's business.
        /// </summary>
        public void Tick()
        {
            if (_pending.Count == 0)
            {
                return;
            }

            float now = _clock.Now;
            if (now < _nextAt)
            {
                return;
            }

            _notifier.NotifyPlayer(_pending.Dequeue());
            // The pace is measured from when a message was shown, not from when it arrived.
            _nextAt = now + SecondsPerMessage;
        }

        public void Clear()
        {
            _pending.Clear();
            // Both the queue and the pace are reset, so nothing from the previous session leaks
            // into the next.
            _nextAt = 0f;
        }
    }
}
