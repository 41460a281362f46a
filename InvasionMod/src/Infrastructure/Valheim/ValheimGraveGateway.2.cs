/*
 * Moves stashed items into a newly spawned tombstone and returns whatever could not be placed, so
 * the caller can keep it. Bury walks the list in order and resolves each name to a prefab through
 * ValheimInventoryGateway.ResolvePrefabName. It creates the tombstone only when it reaches the
 * first resolvable item, so a list with no known items spawns nothing. Create spawns the player's
 * tombstone prefab, labels it with the profile's name and ID, and returns its container inventory.
 * The shared index i lets a failure at any point return the current item and all items after it.
 */
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Stash;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>
    /// Puts the items that came back from an invasion into a fresh tombstone
    /// built at the local player's position, owned by the player's profile.
    /// </summary>
    internal sealed class ValheimGraveGateway : IGraveGateway
    {
        private readonly IModLogger _log;

        public ValheimGraveGateway(IModLogger log)
        {
            _log = log ?? throw new ArgumentNullException("log");
        }

        /// <returns>
        /// Every item that did not end up in the tombstone: unknown items,
        /// items with no free slot left, and everything from the point where
        /// the tombstone could not be built or filling it failed.
        /// </returns>
        public IReadOnlyList<StashedItem> Bury(IReadOnlyList<StashedItem> items)
        {
            var remaining = new List<StashedItem>();
            if (items == null || items.Count == 0)
            {
                return remaining;
            }

            Inventory inventory = null;
            // Declared outside the loop so that after a break or an exception it still points at
            // the first item not handled.
            int i = 0;
            try
            {
                for (; i < items.Count; i++)
                {
                    StashedItem item = items[i];
                    string prefab = ValheimInventoryGateway.ResolvePrefabName(item.Name);
                    if (prefab == null)
                    {
                        remaining.Add(item);
                        continue;
                    }

                    if (inventory == null)
                    {
                        // Created lazily. For [unknown, known, known], the first item goes to
                        // remaining and the tombstone appears at the second.
                        inventory = Create();
                        if (inventory == null)
                        {
                            // Breaking leaves i at this item, so the tail loop below returns it
                            // and every later one.
                            break;
                        }
                    }

                    Vector2i slot = inventory.FindEmptySlot(true);
                    // A negative x marks no free slot. The item is returned and the loop goes on,
                    // so each later item is checked the same way.
                    if (slot.x < 0)
                    {
                        remaining.Add(item);
                        continue;
                    }

                    // Each new item gets a fresh empty custom-data dictionary, and a null crafter
                    // name is passed as empty.
                    inventory.AddItem(
                        prefab,
                        item.Stack,
                        item.Durability,
                        slot,
                        false,
                        item.Quality,
                        item.Variant,
                        item.CrafterId,
                        item.CrafterName ?? string.Empty,
                        new Dictionary<string, string>(),
                        item.WorldLevel,
                        true,
                        false,
                        false);
                }
            }
            catch (Exception e)
            {
                _log.Error(string.Concat(
                    "No se pudo llenar la tumba de lo que volvio de la invasion: ",
                    e != null ? e.ToString() : null));
            }

            // This also runs after a normal finish, where i already equals Count and nothing is
            // added.
            for (; i < items.Count; i++)
            {
                remaining.Add(items[i]);
            }

            return remaining;
        }

        private Inventory Create()
        {
            Player player = Player.m_localPlayer;
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // If any of the three is missing, Create returns null, which makes Bury stop and
            // return the rest.
            if (player == null || player.m_tombstone == null || profile == null)
            {
                _log.Warning("No se pudo crear la tumba: no hay jugador local, prefab de tumba o perfil.");
                return null;
            }

            // Spawned at the player's center point, facing the way the player faces.
            GameObject tombstone = UnityEngine.Object.Instantiate(
                player.m_tombstone,
                player.GetCenterPoint(),
                player.transform.rotation);
            Container container = tombstone.GetComponent<Container>();
            TombStone grave = tombstone.GetComponent<TombStone>();
            if (container == null || grave == null)
            {
                _log.Warning("No se pudo crear la tumba: el prefab no trae Container o TombStone.");
                return null;
            }

            // The grave is tagged with the profile's name and player ID before its inventory is
            // filled.
            grave.Setup(profile.GetName(), profile.GetPlayerID());
            return container.GetInventory();
        }
    }
}
