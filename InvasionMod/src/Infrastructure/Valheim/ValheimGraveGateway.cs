/*
 * Places items that came back from an invasion into a new tombstone spawned at the local player,
 * and returns whatever could not be placed. Bury resolves each item's prefab through
 * ValheimInventoryGateway.ResolvePrefabName and creates the tombstone only when the first
 * resolvable item appears. Items that cannot be resolved, items with no free slot, and every item
 * from a failed creation or exception onward go to the leftover list. Create needs the local
 * player, its tombstone prefab and the player profile.
 */
using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Stash;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>La tumba. Lo que vuelve de la invasion se deja en una tumba
    /// nueva junto al jugador local; devuelve lo que no existe en este juego,
    /// no cupo o no llego a meterse.</summary>
    internal sealed class ValheimGraveGateway : IGraveGateway
    {
        private readonly IModLogger _log;

        public ValheimGraveGateway(IModLogger log)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public IReadOnlyList<StashedItem> Bury(IReadOnlyList<StashedItem> items)
        {
            // The leftover list is always returned, and it is empty when the input is null or
            // empty.
            var leftover = new List<StashedItem>();
            if (items == null || items.Count == 0) return leftover;

            Inventory grave = null;
            // The index lives outside the loop so that, after a break or an exception, the
            // trailing loop continues from the same item.
            var index = 0;
            try
            {
                for (; index < items.Count; index++)
                {
                    var entry = items[index];
                    var prefab = ValheimInventoryGateway.ResolvePrefabName(entry.Name);
                    if (prefab == null)
                    {
                        leftover.Add(entry);
                        continue;
                    }

                    // The tomb is created lazily, so a list made only of unknown items spawns no
                    // empty tomb.
                    if (grave == null)
                    {
                        grave = Create();
                        // Breaking here leaves the index on this item, so this item and every
                        // later one are returned as leftovers.
                        if (grave == null) break;
                    }

                    var slot = grave.FindEmptySlot(true);
                    // A negative x means the grave has no free slot, so the item is kept as a
                    // leftover and the loop moves on.
                    if (slot.x < 0)
                    {
                        leftover.Add(entry);
                        continue;
                    }

                    // Each item gets a fresh, empty custom data dictionary, and a null crafter
                    // name becomes empty.
                    grave.AddItem(prefab, entry.Stack, entry.Durability, slot, false,
                                  entry.Quality, entry.Variant, entry.CrafterId, entry.CrafterName ?? string.Empty,
                                  new Dictionary<string, string>(), entry.WorldLevel, true, false, false);
                }
            }
            catch (Exception ex)
            {
                _log.Error("No se pudo llenar la tumba de lo que volvio de la invasion: " + ex);
            }

            for (; index < items.Count; index++) leftover.Add(items[index]);
            return leftover;
        }

        private Inventory Create()
        {
            var player = Player.m_localPlayer;
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (player == null || player.m_tombstone == null || profile == null)
            {
                _log.Warning("No se pudo crear la tumba: no hay jugador local, prefab de tumba o perfil.");
                return null;
            }

            var go = UnityEngine.Object.Instantiate(player.m_tombstone, player.GetCenterPoint(), player.transform.rotation);
            var container = go.GetComponent<Container>();
            var tomb = go.GetComponent<TombStone>();
            if (container == null || tomb == null)
            {
                _log.Warning("No se pudo crear la tumba: el prefab no trae Container o TombStone.");
                return null;
            }

            // Setup stamps the tomb with the profile's name and player ID.
            tomb.Setup(profile.GetName(), profile.GetPlayerID());
            return container.GetInventory();
        }
    }
}
