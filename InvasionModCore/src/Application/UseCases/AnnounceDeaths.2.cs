using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Los avisos en pantalla de lo que pasa en la sesion: quien murio y a
    /// quien mataron.
    /// </summary>
    public sealed class AnnounceDeaths
    {
        /// <summary>Segundos entre mensajes, para que varias muertes
        /// encadenadas no se tapen.</summary>
        public const float SecondsPerMessage = 2f;

        private readonly ISessionContext _session;
        private readonly INetworkGateway _network;
        private readonly IProgressionNotifier _notifier;
        private readonly IModLogger _log;
        private readonly IClock _clock;

        private float _nextAt;
        private readonly Queue<string> _pending = new Queue<string>();

        public AnnounceDeaths(
            ISessionContext session,
            INetworkGateway network,
            IProgressionNotifier notifier,
            IModLogger log,
            IClock clock)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _network = network ?? throw new ArgumentNullException(nameof(network));
            _notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>El texto de la muerte de un jugador.</summary>
        public static string Message(string who) =>
            $"{(string.IsNullOrEmpty(who) ? "Someone" : who)} has died.";

        /// <summary>El texto de un kill, con la recompensa al final.</summary>
        public static string KillMessage(string who, string reward) =>
            $"You killed {(string.IsNullOrEmpty(who) ? "a player" : who)}. {reward}";

        /// <summary>Cuantos avisos siguen esperando su turno.</summary>
        public int PendingCount => _pending.Count;

        /// <summary>
        /// La muerte del jugador local. Devuelve si la mando: el host no la
        /// difunde.
        /// </summary>
        /// <param name="killerPeer">Peer del atacante, 0 si no se conoce.</param>
        public bool ReportLocalDeath(string playerName, long killerPeer = 0L)
        {
            // The host sends nothing; its own death is not broadcast from here.
            if (_session.IsHost)
                return false;

            _network.BroadcastPlayerDied(playerName ?? string.Empty, killerPeer);
            return true;
        }

        /// <summary>
        /// Encola el aviso de la muerte de alguien de la sesion. Ignora la del
        /// propio peer.
        /// </summary>
        /// <param name="reward">La recompensa del kill; null si no fue un kill
        /// propio.</param>
        public bool OnPlayerDied(long sender, long localPeer, string playerName, string reward = null)
        {
            // Drops the echo of this player's own broadcast so the local death is not announced
            // twice.
            if (sender == localPeer)
                return false;

            // A null reward means an ordinary death. An empty reward still produces a kill
            // message, ending in a bare space.
            var message = reward == null
                ? Message(playerName)
                : KillMessage(playerName, reward);
            _log.Info($"Muerte en la sesion: {message} (peer {sender}).");
            _pending.Enqueue(message);
            // Shows the message at once if the spacing allows; otherwise it waits for later Tick
            // calls.
            Tick();
            return true;
        }

        /// <summary>Llamar una vez por frame: muestra como maximo un aviso
        /// pendiente cada <see cref="SecondsPerMessage"/> segundos.</summary>
        public void Tick()
        {
            if (_pending.Count == 0)
                return;

            var now = _clock.Now;
            // _nextAt starts at 0 and is reset by Clear, so the first message after a reset shows
            // immediately.
            if (now < _nextAt)
                return;

            _notifier.NotifyPlayer(_pending.Dequeue());
            // Spaced from when the message was shown, not when it was queued. Three quick deaths
            // appear at 0 s, 2 s and 4 s.
            _nextAt = now + SecondsPerMessage;
        }

        public void Clear()
        {
            _pending.Clear();
            // Resets the spacing too, so a new session does not wait on the previous session's
            // last message.
            _nextAt = 0f;
        }
    }
}
