using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>
    /// Los materiales conocidos del jugador local, copiados a una lista para
    /// leerlos por indice.
    /// </summary>
    internal sealed class ValheimKnownItems : IKnownItems
    {
        private readonly List<string> _names = new List<string>();
        private Player _copiedFrom;
        /// <summary>
        /// -1 means no copy yet; a real count is never negative, so it never matches.
        /// </summary>
        private int _copiedCount = -1;

        public bool HasLocalPlayer => Player.m_localPlayer != null;

        public int Count
        {
            get
            {
                Sync();
                return _names.Count;
            }
        }

        public string Get(int index)
        {
            Sync();
            return index >= 0 && index < _names.Count ? _names[index] : null;
        }

        /// <summary>
        /// Reusa la ultima copia si el jugador sigue siendo el mismo y su
        /// conjunto no ha cambiado de tamaño desde la anterior vez.
        /// </summary>
        private void Sync()
        {
            var player = Player.m_localPlayer;
            var known = player != null ? player.m_knownMaterial : null;
            if (known == null)
            {
                // Cache reset too, so the next player is always copied.
                _names.Clear();
                _copiedFrom = null;
                _copiedCount = -1;
                return;
            }
            // ReferenceEquals means another Player object forces a fresh copy even at the same
            // size.
            if (ReferenceEquals(_copiedFrom, player) && _copiedCount == known.Count) return;

            _names.Clear();
            // Order follows the set's enumeration, so indexes hold only while this copy is reused.
            _names.AddRange(known);
            _copiedFrom = player;
            _copiedCount = known.Count;
        }
    }
}
