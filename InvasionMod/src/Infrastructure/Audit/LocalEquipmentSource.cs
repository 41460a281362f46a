using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using UnityEngine;

namespace InvasionMod.Infrastructure.Audit
{
    /// <summary>
    /// Qué llevan puesto los otros jugadores de esta partida, leído de su <c>VisEquipment</c>: el
    /// mismo dato con el que Valheim dibuja el cuerpo de cada uno. No pregunta nada por la red ni
    /// abre ventanas en el PC de los demás: se lee lo que el juego ya tiene.
    ///
    /// Solo otros jugadores: el propio cliente no se audita a sí mismo.
    /// </summary>
    internal sealed class LocalEquipmentSource : IEquipmentSource
    {
        /// <summary>
        /// Reused across calls. The list that ReadRemotes returns is cleared and refilled on the
        /// next call, so callers must copy it to keep it.
        /// </summary>
        private readonly List<RemoteEquipment> _remotes = new List<RemoteEquipment>();
        private readonly List<EquipmentSlot> _slots = new List<EquipmentSlot>(10);

        public IReadOnlyList<RemoteEquipment> ReadRemotes()
        {
            _remotes.Clear();

            List<Character> characters = Character.GetAllCharacters();
            if (characters == null)
            {
                return _remotes;
            }

            for (int i = 0; i < characters.Count; i += 1)
            {
                Character character = characters[i];
                if (character == null)
                {
                    continue;
                }

                var player = character as Player;
                // Skips non-player characters and the local player.
                if (player == null || character == Player.m_localPlayer)
                {
                    continue;
                }

                VisEquipment vis = character.GetComponent<VisEquipment>();
                if (vis == null)
                {
                    continue;
                }

                Fill(vis);
                // ToArray copies the shared _slots, so each entry keeps its own slots after the
                // next Fill.
                _remotes.Add(new RemoteEquipment(character.GetOwner(), player.GetPlayerName(), _slots.ToArray()));
            }

            return _remotes;
        }

        private void Fill(VisEquipment vis)
        {
            _slots.Clear();

            AddHash(vis.m_chestItem, "chest");
            AddHash(vis.m_legItem, "legs");
            AddHash(vis.m_helmetItem, "helmet");
            AddHash(vis.m_shoulderItem, "shoulder");
            AddHash(vis.m_utilityItem, "utility");
            AddHash(vis.m_leftItem, "left hand");
            AddHash(vis.m_rightItem, "right hand");
            AddHash(vis.m_leftBackItem, "left back");
            AddHash(vis.m_rightBackItem, "right back");

            // The trinket is read as a name string, not a hash, so it skips the ObjectDB lookup
            // and is stored as read.
            if (!string.IsNullOrEmpty(vis.m_trinketItem))
            {
                _slots.Add(new EquipmentSlot("trinket", vis.m_trinketItem));
            }
        }

        private void AddHash(int hash, string slot)
        {
            // Hash 0 is an empty slot. While ObjectDB is not loaded, every hashed slot is skipped.
            if (hash == 0 || ObjectDB.instance == null)
            {
                return;
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            string name = drop != null ? drop.m_itemData?.m_shared?.m_name : null;

            // Hashes with no prefab, no ItemDrop or no name are dropped silently.
            if (!string.IsNullOrEmpty(name))
            {
                _slots.Add(new EquipmentSlot(slot, name));
            }
        }
    }
}
