using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// La invasion tapa el buscador: el invasor no se ve (el parche del
    /// proveedor responde false) y el victima aparece en la busqueda sin
    /// avisarlo (el parche del tablero). Cada cierto tiempo el juego y el
    /// mod se intercambian los datos de busqueda; prendemos la visibilidad
    /// ahi mismo, para que al primer intercambio ya seamos visibles, y la
    /// apagamos al terminar recordando como estaba.
    ///
    /// No se le manda nada a los demas: el mapa filtra quien llega a verte
    /// (CheckWorldVar).
    /// </summary>
    public sealed class KeepInvasionVisible
    {
        private readonly InvasionStatusProvider _status;
        private readonly IPlayerGateway _player;
        private readonly IModLogger _log;

        private bool _wasForced;
        private bool _wasPublic;

        public KeepInvasionVisible(InvasionStatusProvider status, IPlayerGateway player, IModLogger log)
        {
            _status = status ?? throw new ArgumentNullException(nameof(status));
            _player = player ?? throw new ArgumentNullException(nameof(player));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public bool IsForced
        {
            get
            {
                var cause = _status.Current.Cause;
                // Only being invaded or invading forces visibility. Any other cause leaves the
                // player's setting alone.
                return cause == InvasionCause.BeingInvaded || cause == InvasionCause.Invading;
            }
        }

        public void Tick()
        {
            if (IsForced)
            {
                // The player's setting is captured only on the first forced tick. That way the
                // remembered value is the one from before forcing, never one this class wrote.
                if (!_wasForced)
                {
                    _wasForced = true;
                    _wasPublic = _player.IsPositionPublic;
                    _log.Info($"Posicion en el mapa forzada por la invasion ({_status.Current.Cause}); antes estaba {(_wasPublic ? "publica." : "oculta.")}");
                }

                // Re-checked on every forced tick, but written only when it differs, so nothing is
                // sent while it is already public.
                if (!_player.IsPositionPublic)
                {
                    _player.SetPositionPublic(true);
                }

                return;
            }

            if (!_wasForced)
            {
                return;
            }

            // Restores the remembered setting once, on the first tick after forcing ends.
            _wasForced = false;
            _player.SetPositionPublic(_wasPublic);
            _log.Info($"Posicion en el mapa: la invasion termino, vuelve a estar {(_wasPublic ? "publica." : "oculta.")}");
        }
    }
}
