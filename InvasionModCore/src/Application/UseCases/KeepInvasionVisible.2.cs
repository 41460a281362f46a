using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Posición pública del local durante una invasión.
    ///
    /// Mientras dura la invasión se fuerza la posición en el mapa a pública,
    /// y al terminar se devuelve a como estaba antes.
    /// </summary>
    public sealed class KeepInvasionVisible
    {
        private readonly InvasionStatusProvider _status;
        private readonly IPlayerGateway _player;
        private readonly IModLogger _log;
        private bool _wasForced;
        private bool _before;

        public KeepInvasionVisible(
            InvasionStatusProvider status,
            IPlayerGateway player,
            IModLogger log)
        {
            _status = status ?? throw new ArgumentNullException(nameof(status));
            _player = player ?? throw new ArgumentNullException(nameof(player));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>
        /// Si la invasión obliga a mostrar la posición: siendo invadido o
        /// invadiendo.
        /// </summary>
        public bool IsForced
        {
            get
            {
                var cause = _status.Current.Cause;
                return cause == InvasionCause.BeingInvaded || cause == InvasionCause.Invading;
            }
        }

        /// <summary>Llamar cada FixedUpdate.</summary>
        public void Tick()
        {
            if (IsForced)
            {
                if (!_wasForced)
                {
                    _wasForced = true;
                    // The previous setting is captured once, when forcing starts. Changes the
                    // player makes during the invasion are overwritten on the way out.
                    _before = _player.IsPositionPublic;
                    _log.Info("Posicion en el mapa forzada por la invasion (" + _status.Current.Cause
                        + "); antes estaba " + (_before ? "publica." : "oculta."));
                }
                // This is reapplied every tick, so hiding the position mid-invasion is undone on
                // the next tick.
                if (!_player.IsPositionPublic)
                    _player.SetPositionPublic(true);
            }
            else if (_wasForced)
            {
                _wasForced = false;
                // The setting is restored once, on the transition out of forcing, and then
                // _wasForced guards against repeats.
                _player.SetPositionPublic(_before);
                _log.Info("Posicion en el mapa: la invasion termino, vuelve a estar "
                    + (_before ? "publica." : "oculta."));
            }
        }
    }
}
