using UnityEngine;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>
    /// Las piedras del pacto: la posicion del icono de la localizacion de
    /// partida del mundo actual. Se busca de nuevo al cambiar de mundo y se
    /// reintenta cada pocos segundos mientras no aparezca.
    /// </summary>
    internal sealed class PactStones
    {
        /// <summary>
        /// Horizontal distance only; IsNear drops the height difference.
        /// </summary>
        private const float Radius = 15f;
        private const float RetrySeconds = 5f;

        private ZNet _world;
        private bool _found;
        private Vector3 _position;
        private float _nextTry;

        public bool TryGetPosition(out Vector3 position)
        {
            // A new ZNet instance means another world, so the cached position is dropped and the
            // search starts at once.
            if (_world != ZNet.instance)
            {
                _world = ZNet.instance;
                _found = false;
                _nextTry = 0f;
            }
            if (!_found && Time.time >= _nextTry && ZNet.instance != null && ZoneSystem.instance != null && Game.instance != null)
            {
                // Set before the lookup, so a miss waits RetrySeconds before the next try.
                _nextTry = Time.time + RetrySeconds;
                _found = ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out _position);
            }
            // Only meaningful when the result is true; callers must check it.
            position = _position;
            return _found;
        }

        public bool IsNear(Player player)
        {
            if (player == null || !TryGetPosition(out var stone)) return false;
            var delta = player.transform.position - stone;
            // Height ignored. 12 east and 9 north gives 144 + 81 = 225 = 15², which still counts
            // as near.
            delta.y = 0f;
            return delta.sqrMagnitude <= Radius * Radius;
        }
    }
}
