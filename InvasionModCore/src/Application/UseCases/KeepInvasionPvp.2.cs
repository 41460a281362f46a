using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Mantiene el PvP prendido mientras seas invadido o ataques.
    ///
    /// Se chequea cada frame contra el estado de la invasión en vez de
    /// escuchar el cambio: el juego tiene varios caminos que lo cambian y
    /// engancharse a cada uno perdería alguno.
    /// </summary>
    public sealed class KeepInvasionPvp
    {
        private readonly VisitSession _visit;
        private readonly InvasionStatusProvider _status;
        private readonly IPlayerGateway _player;
        private readonly IModLogger _log;
        private bool _wasForced;

        public KeepInvasionPvp(
            VisitSession visit,
            InvasionStatusProvider status,
            IPlayerGateway player,
            IModLogger log)
        {
            _visit = visit ?? throw new ArgumentNullException(nameof(visit));
            _status = status ?? throw new ArgumentNullException(nameof(status));
            _player = player ?? throw new ArgumentNullException(nameof(player));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Si el jugador local no tenía prendido el PvP y la invasión lo
        /// obliga, se prende. Devuelve true si lo prendió.
        /// </summary>
        public bool Execute()
        {
            // Execute only ever turns PvP on. With no local player, or with PvP already on, it
            // does nothing.
            if (!_player.HasLocalPlayer || _player.IsPvpEnabled) return false;
            if (!_status.IsPvpForced) return false;

            _player.SetPvp(true);
            _log.Info("PvP forzado: estaba apagado en este jugador ("
                + _status.Current.Cause + "), se prende.");
            return true;
        }

        public void Tick()
        {
            var forced = _status.IsPvpForced;
            // The previous value is read before it is overwritten. The end of forcing is then
            // handled exactly once, on the frame it happens.
            var wasForced = _wasForced;
            _wasForced = forced;

            if (forced) { Execute(); return; }

            // Terminada la invasión se vuelve a lo que se había elegido a
            // mano, no se apaga sin más.
            if (!wasForced || !_player.HasLocalPlayer || !_player.IsPvpEnabled) return;

            // The manual choice is restored only on that transition and only if PvP is still on.
            // If it is already off, it stays off.
            _player.SetPvp(_visit.PvpManual);
            _log.Info("PvP forzado quitado: ya no hay invasores (" + _status.Current.Cause + ").");
        }

        /// <summary>
        /// El aviso del host de si en su mundo hay invasores o no. Solo se
        /// acepta si viene del host; en el host mismo no hace nada.
        /// </summary>
        public GateAuthorityVerdict OnInvasionState(bool active, long sender, long serverPeer, bool localIsHost)
        {
            var verdict = GateAuthority.Decide(localIsHost, sender, serverPeer);
            // On the host the notice is dropped without a warning; the host's own state is what
            // counts.
            if (verdict == GateAuthorityVerdict.LocalIsHost) return verdict;

            if (verdict != GateAuthorityVerdict.Accepted)
            {
                _log.Warning("Aviso de invasion ignorado: vino del peer " + sender
                    + " y el host de este mundo es " + serverPeer + ".");
                return verdict;
            }

            // Only the session flag changes here. PvP follows on a later Tick, through the status
            // provider.
            _visit.SetWorldInvaded(active);
            return verdict;
        }
    }
}
