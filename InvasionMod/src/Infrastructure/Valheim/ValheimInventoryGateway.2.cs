/*
 * Adapts the local player's inventory to index-based operations: count, read, prefab name,
 * unequip, remove, add, notify and save. Indexes refer to positions in the list from GetAllItems,
 * which is fetched again on each call, so an index holds only until the inventory changes. With no
 * player, Items falls back to a shared empty list and Count is 0. ResolvePrefabName is also used
 * by ValheimGraveGateway to turn stashed names into prefab names it can spawn.
 */
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Inventory;
using InvasionMod.Core.Domain.Stash;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>
    /// Valheim's implementation of <see cref="IInventoryGateway"/>.
    /// <para>
    /// A player's inventory can be null between sessions, so every call
    /// null-checks before touching it.
    /// </para>
    /// </summary>
    internal sealed class ValheimInventoryGateway : IInventoryGateway
    {
        /// <summary>
        /// Returned in place of a missing inventory so callers can read Count and index without a
        /// null check.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Empty = new List<ItemDrop.ItemData>(0);

        private readonly IModLogger _log;

        public ValheimInventoryGateway(IModLogger log)
        {
            _log = log ?? throw new ArgumentNullException("log");
        }

        public bool HasLocalPlayer
        {
            get { return Player.m_localPlayer != null; }
        }

        public int Count
        {
            get { return Items(Resolve()).Count; }
        }

        public InventoryEntry Get(int index)
        {
            // The index must lie between 0 and Count - 1, or the list indexer throws. This
            // includes the no-player case, where the list is empty.
            ItemDrop.ItemData data = Items(Resolve())[index];
            // The name comes from the shared item data and is null when that data is missing.
            return new InventoryEntry(
                data.m_shared?.m_name,
                data.m_stack,
                data.m_durability,
                data.m_quality,
                data.m_variant,
                data.m_worldLevel,
                data.m_crafterID,
                data.m_crafterName,
                data.m_equipped);
        }

        public string PrefabNameAt(int index)
        {
            ItemDrop.ItemData data = Items(Resolve())[index];
            // Prefers the drop prefab's object name and falls back to the shared display name.
            return data.m_dropPrefab != null ? data.m_dropPrefab.name : data.m_shared?.m_name;
        }

        public void Unequip(int index)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Uses the already fetched player's inventory directly; the index rules are the same
            // as in Get.
            player.UnequipItem(Items(player.GetInventory())[index], false);
        }

        public void RemoveAt(int index)
        {
            Inventory inventory = Resolve();
            if (inventory == null)
            {
                return;
            }

            List<ItemDrop.ItemData> items = Items(inventory);
            // Out-of-range indexes are ignored here instead of throwing.
            if (index >= 0 && index < items.Count)
            {
                inventory.RemoveItem(items[index]);
            }
        }

        public bool Add(StashedItem item)
        {
            Player player = Player.m_localPlayer;
            if (player == null || item == null)
            {
                return false;
            }

            // A non-null result means ResolvePrefabName found ObjectDB.instance, which is why the
            // lookup below uses it without a check.
            string prefab = ResolvePrefabName(item.Name);
            if (prefab == null)
            {
                _log.Warning(string.Concat("No existe el item \"", item.Name, "\" en este juego; se deja en la stash."));
                return false;
            }

            Inventory inventory = player.GetInventory();
            // Checks first that the whole stack fits. If it does not, returning false leaves the
            // item with the caller.
            if (!inventory.CanAddItem(ObjectDB.instance.GetItemPrefab(prefab), item.Stack))
            {
                return false;
            }

            ItemDrop.ItemData added = inventory.AddItem(
                prefab,
                item.Stack,
                item.Quality,
                item.Variant,
                item.CrafterId,
                item.CrafterName ?? string.Empty,
                false,
                true);

            if (added == null)
            {
                return false;
            }

            // This AddItem overload takes no durability, so it is set on the
            // item it built, found in the inventory's own list.
            List<ItemDrop.ItemData> items = Items(inventory);
            int built = items.IndexOf(added);
            if (built >= 0)
            {
                items[built].m_durability = item.Durability;
            }

            return true;
        }

        public void NotifyChanged()
        {
            Inventory inventory = Resolve();
            if (inventory != null)
            {
                inventory.Changed(true, false);
            }
        }

        public void SaveProfile()
        {
            if (Player.m_localPlayer == null || Game.instance == null)
            {
                return;
            }

            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile == null)
            {
                _log.Warning("No hay PlayerProfile, el cambio no se guardo.");
                return;
            }

            // The player's current state is copied into the profile first and the profile is saved
            // after. In the other order, the save would miss that state.
            profile.SavePlayerData(Player.m_localPlayer);
            Game.instance.SavePlayerProfile(false, false);
        }

        internal static string ResolvePrefabName(string name)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            // An exact prefab name is returned as it is; a stashed name that already is a prefab
            // name skips the scan below.
            if (db.GetItemPrefab(name) != null)
            {
                return name;
            }

            // Display name to prefab name: the first prefab whose shared name
            // matches exactly. Several prefabs can share a name, so this is a
            // best effort rather than a mapping.
            foreach (GameObject prefab in db.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // The comparison is ordinal, so case must match exactly and culture plays no part.
                if (drop != null && string.Equals(drop.m_itemData.m_shared.m_name, name, StringComparison.Ordinal))
                {
                    return prefab.name;
                }
            }

            // Null tells callers the name is unknown in this game; Add and Bury both leave such
            // items out.
            return null;
        }

        private static Inventory Resolve()
        {
            Player player = Player.m_localPlayer;
            return player != null ? player.GetInventory() : null;
        }

        private static List<ItemDrop.ItemData> Items(Inventory inventory)
        {
            return inventory != null ? inventory.GetAllItems() : Empty;
        }
    }
}
