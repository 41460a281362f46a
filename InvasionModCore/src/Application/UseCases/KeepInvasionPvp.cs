using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// PVP forzado durante la invasion. El
    /// host decide quien esta siendo invadido; cada cliente se lo manda a sus
    /// invitados por ZDO y asi todos comparten quien corre riesgo.
    /// </summary>
    public sealed class KeepInvasionPvp
    {
        private readonly VisitSession _visit;
        private readonly InvasionStatusProvider _status;
        private readonly IPlayerGateway _player;
        private readonly IModLogger _log;
        /// <summary>
        /// This remembers whether PvP was forced on the previous tick. Tick uses it to notice the
        /// single tick on which forcing ends.
        /// </summary>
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
        /// Lo llaman los patches cada vez que el juego intenta apagar el PVP. Si vamos
        /// a forzarlo, false le dice al juego que no haga su cosa.
        /// </summary>
        public bool Execute()
        {
            // Returns false and leaves the game alone when there is no local player, PvP is
            // already on, or nothing forces it. It returns true only after switching PvP on here.
            if (!_player.HasLocalPlayer || _player.IsPvpEnabled || !_status.IsPvpForced)
            {
                return false;
            }

            _player.SetPvp(true);
            _log.Info($"PvP forzado: estaba apagado en este jugador ({_status.Current.Cause}), se prende.");
            return true;
        }

        /// <summary>
        /// Reconoce quitar el forzado: al terminar la invasion el PVP vuelve a quien lo
        /// tenia. Sin esto queda asi, porque el juego cambia el PVP una sola vez por
        /// momento (escuchando el salto de energia, SetPVP, DeathPVPUpgrade) y aqui no
        /// hay ninguno de esos momentos.
        ///
        /// Se consulta en cada cuadro porque la invasion puede apagarse sola, sin
        /// ningun cambio de energia: una exploracion termina porque se acaba el tiempo
        /// y acaba en el Update del host, asi que la unica forma de verlo es preguntar.
        /// Es mas facil: con esto el parche de cada cuadro de Player ya no hace falta.
        /// </summary>
        public void Tick()
        {
            var forced = _status.IsPvpForced;
            var wasForced = _wasForced;
            // Updated before any early return, so the off-transition below is seen exactly once:
            // on the first tick after forcing stops.
            _wasForced = forced;

            if (forced)
            {
                // Tambien si todavia no estaba forzado: el parche del PVP solo salta cuando
                // el juego compara el PVP con la energia, asi que un PVP que ya tenia bueno
                // no se arregla por ahi. Esto cierra ese hueco.
                Execute();
                return;
            }

            // Y el hueco viejo: estaba prendido el PVP del forzado y la invasion se
            // apago. Antes quedaba asi para siempre; el juego cambia el flag en
            // puntos que tampoco ven el cambio. Solo aqui, justo al apagarse, para
            // no mandarle el estado al juego cada cuadro (Player.SetPVP empuja el
            // PVP a los invitados por RPC).
            if (!wasForced || !_player.HasLocalPlayer || !_player.IsPvpEnabled)
            {
                return;
            }

            // Restores the player's own manual choice. If that choice was on, PvP simply stays on.
            _player.SetPvp(_visit.PvpManual);
            _log.Info($"PvP forzado quitado: ya no hay invasores ({_status.Current.Cause}).");
        }

        /// <summary>El aviso del host: manda el host de este mundo. El resto cierra la puerta y sale.</summary>
        public GateAuthorityVerdict OnInvasionState(bool active, long sender, long serverPeer, bool localIsHost)
        {
            // The host keeps its own state and does not apply this message. Only a message
            // accepted as coming from the server peer changes the invaded flag.
            var verdict = GateAuthority.Decide(localIsHost, sender, serverPeer);
            if (verdict == GateAuthorityVerdict.LocalIsHost)
            {
                return verdict;
            }

            // Any other verdict is logged and leaves the invaded flag unchanged.
            if (verdict != GateAuthorityVerdict.Accepted)
            {
                _log.Warning($"Aviso de invasion ignorado: vino del peer {sender} y el host de este mundo es {serverPeer}.");
                return verdict;
            }

            _visit.SetWorldInvaded(active);
            return verdict;
        }
    }
}
