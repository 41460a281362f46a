using InvasionMod.Core.Application.Ports;
using System;
using System.Collections.Generic;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>
    /// The materials the local player has learned, copied from the
    /// character's own known-material set and refreshed whenever the player
    /// or the set's size changes.
    /// </summary>
    internal sealed class ValheimKnownItems : IKnownItems
    {
        private readonly List<string> _names = new List<string>();

        // The known-material set only grows during a session, so the player
        // and the set's count are enough to tell when to rebuild this cache.
        private Player _copiedFrom;

        /// <summary>
        /// -1 never matches a real count, so the first Sync always copies.
        /// </summary>
        private int _copiedCount = -1;

        public bool HasLocalPlayer
        {
            get { return Player.m_localPlayer != null; }
        }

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
            // Out-of-range indices give null rather than throwing.
            return index >= 0 && index < _names.Count ? _names[index] : null;
        }

        /// <summary>
        /// With no player or set, the cache empties and resets, so the next player with a set
        /// forces a full copy.
        /// </summary>
        private void Sync()
        {
            Player player = Player.m_localPlayer;
            HashSet<string> known = player != null ? player.m_knownMaterial : null;
            if (known == null)
            {
                _names.Clear();
                _copiedFrom = null;
                _copiedCount = -1;
                return;
            }

            // A different player object with the same count still triggers a copy, because of the
            // reference check.
            if (ReferenceEquals(_copiedFrom, player) && _copiedCount == known.Count)
            {
                return;
            }

            _names.Clear();
            // Order follows the set's enumeration, so indices are only stable until the next
            // rebuild.
            _names.AddRange(known);
            _copiedFrom = player;
            _copiedCount = known.Count;
        }
    }
}
