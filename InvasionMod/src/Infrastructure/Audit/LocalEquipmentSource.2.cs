/*
 * Collects, for each other player character in the scene, its owner id, player name and the
 * display names of the items shown on its visible equipment. ReadRemotes walks every character,
 * skips null entries, non-players, the local player and characters without a VisEquipment, and
 * calls Fill. Fill rebuilds a shared slot buffer, resolving item hashes through ObjectDB in
 * AddHash. ReadRemotes then copies that buffer into a new RemoteEquipment. The returned list is
 * the same instance on every call and is cleared at the start, so a caller that keeps results must
 * copy them first.
 */
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using UnityEngine;

namespace InvasionMod.Infrastructure.Audit
{
    /// <summary>
    /// Lee el equipo visible (VisEquipment) de los demás jugadores.
    /// </summary>
    internal sealed class LocalEquipmentSource : IEquipmentSource
    {
        /// <summary>
        /// Reused across calls and cleared on entry, so its contents change on each ReadRemotes.
        /// </summary>
        private readonly List<RemoteEquipment> _remotes = new List<RemoteEquipment>();
        /// <summary>
        /// Scratch buffer with room for the ten slots Fill can add: nine by hash plus the trinket.
        /// </summary>
        private readonly List<EquipmentSlot> _slots = new List<EquipmentSlot>(10);

        public IReadOnlyList<RemoteEquipment> ReadRemotes()
        {
            _remotes.Clear();

            List<Character> all = Character.GetAllCharacters();
            if (all == null)
            {
                return _remotes;
            }

            for (int i = 0; i < all.Count; i++)
            {
                Character ch = all[i];
                if (ch == null)
                {
                    continue;
                }

                Player player = ch as Player;
                // Reference comparison drops the local player, so only other players are reported.
                if (player == null || ReferenceEquals(ch, Player.m_localPlayer))
                {
                    continue;
                }

                VisEquipment vis = ch.GetComponent<VisEquipment>();
                if (vis == null)
                {
                    continue;
                }

                Fill(vis);
                // ToArray is needed because the next Fill clears _slots; without the copy every
                // entry would share one buffer.
                _remotes.Add(new RemoteEquipment(ch.GetOwner(), player.GetPlayerName(), _slots.ToArray()));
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

            // El trinket es el único slot que va por nombre, no por hash.
            if (!string.IsNullOrEmpty(vis.m_trinketItem))
            {
                _slots.Add(new EquipmentSlot("trinket", vis.m_trinketItem));
            }
        }

        /// <summary>
        /// A zero hash means an empty slot. Nothing is added when ObjectDB is not loaded, when the
        /// prefab has no ItemDrop, or when its shared name is missing, so only resolved items
        /// appear, in Fill's order.
        /// </summary>
        private void AddHash(int hash, string slot)
        {
            if (hash == 0 || ObjectDB.instance == null)
            {
                return;
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            string name = drop != null ? drop.m_itemData?.m_shared?.m_name : null;
            if (!string.IsNullOrEmpty(name))
            {
                _slots.Add(new EquipmentSlot(slot, name));
            }
        }
    }
}
