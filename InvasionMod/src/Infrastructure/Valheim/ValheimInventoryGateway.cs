using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Inventory;
using InvasionMod.Core.Domain.Stash;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>
    /// El inventario del jugador local.
    /// </summary>
    internal sealed class ValheimInventoryGateway : IInventoryGateway
    {
        /// <summary>Lista vacia para cuando no hay inventario. Reusada para no
        /// crear una en cada llamada.</summary>
        private static readonly List<ItemDrop.ItemData> Empty = new List<ItemDrop.ItemData>(0);

        private readonly IModLogger _log;

        public ValheimInventoryGateway(IModLogger log)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public bool HasLocalPlayer => Player.m_localPlayer != null;
        /// <summary>
        /// 0 without a player, through the shared Empty list.
        /// </summary>
        public int Count => Items(Resolve()).Count;

        public InventoryEntry Get(int index)
        {
            // index must be within [0, Count). The list is fetched again on each call, so the
            // index refers to the current inventory order.
            var item = Items(Resolve())[index];
            return new InventoryEntry(item.m_shared?.m_name, item.m_stack, item.m_durability,
                                      item.m_quality, item.m_variant, item.m_worldLevel,
                                      item.m_crafterID, item.m_crafterName, item.m_equipped);
        }

        /// <summary>El nombre del prefab del drop; el nombre compartido si no
        /// lo hay.</summary>
        public string PrefabNameAt(int index)
        {
            var item = Items(Resolve())[index];
            // Falls back to the shared name when the item has no drop prefab.
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared?.m_name;
        }

        public void Unequip(int index)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            // The item is looked up by index again here, against the current list.
            player.UnequipItem(Items(player.GetInventory())[index], false);
        }

        public void RemoveAt(int index)
        {
            var inventory = Resolve();
            if (inventory == null) return;

            var items = Items(inventory);
            // Out-of-range indexes are ignored here.
            if (index >= 0 && index < items.Count) inventory.RemoveItem(items[index]);
        }

        /// <summary>
        /// Mete el objeto en el inventario. Comprueba el hueco ANTES de
        /// crearlo: false si el objeto no existe en este juego o no cabe.
        /// </summary>
        public bool Add(StashedItem item)
        {
            var player = Player.m_localPlayer;
            if (player == null || item == null) return false;

            var prefab = ResolvePrefabName(item.Name);
            if (prefab == null)
            {
                _log.Warning("No existe el item \"" + item.Name + "\" en este juego; se deja en la stash.");
                return false;
            }

            var inventory = player.GetInventory();
            // Checked before AddItem so nothing is created when the stack does not fit.
            if (!inventory.CanAddItem(ObjectDB.instance.GetItemPrefab(prefab), item.Stack)) return false;

            // AddItem takes no durability; it is set afterwards on the item that was created.
            var created = inventory.AddItem(prefab, item.Stack, item.Quality, item.Variant,
                                            item.CrafterId, item.CrafterName ?? string.Empty, false, true);
            if (created == null) return false;

            var all = Items(inventory);
            var at = all.IndexOf(created);
            // If the created item is not in the list, durability keeps the value AddItem gave.
            if (at >= 0) all[at].m_durability = item.Durability;
            return true;
        }

        public void NotifyChanged()
        {
            var inventory = Resolve();
            if (inventory != null) inventory.Changed(true, false);
        }

        /// <summary>
        /// Vuelca el jugador local en su perfil y guarda el perfil.
        /// </summary>
        public void SaveProfile()
        {
            if (Player.m_localPlayer == null || Game.instance == null) return;
            var profile = Game.instance.GetPlayerProfile();
            if (profile == null)
            {
                _log.Warning("No hay PlayerProfile, el cambio no se guardo.");
                return;
            }

            // The player must be copied into the profile first, or the save writes the old data.
            profile.SavePlayerData(Player.m_localPlayer);
            Game.instance.SavePlayerProfile(false, false);
        }

        /// <summary>Nombre interno -> prefab. null si no existe.</summary>
        internal static string ResolvePrefabName(string name)
        {
            var db = ObjectDB.instance;
            if (db == null || string.IsNullOrEmpty(name)) return null;

            // An exact prefab name wins over any shared-name match.
            if (db.GetItemPrefab(name) != null) return name;

            // Si no es un prefab, se busca por el nombre compartido del objeto.
            foreach (var prefab in db.m_items)
            {
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Ordinal and case-sensitive; the first matching prefab in m_items wins.
                if (drop != null && string.Equals(drop.m_itemData.m_shared.m_name, name, StringComparison.Ordinal))
                    return prefab.name;
            }
            return null;
        }

        private static Inventory Resolve()
        {
            var player = Player.m_localPlayer;
            return player == null ? null : player.GetInventory();
        }

        private static List<ItemDrop.ItemData> Items(Inventory inventory)
            => inventory == null ? Empty : inventory.GetAllItems();
    }
}
