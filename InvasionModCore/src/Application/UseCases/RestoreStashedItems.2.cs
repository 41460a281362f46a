/*
 * Gives back items set aside in the stash once a local player exists: each item is tried in the
 * inventory, refused ones go to the grave gateway, and whatever neither takes is written back to
 * the stash for a later load. Execute resets and then fills Buried and NotDelivered, which, with
 * its return value, are the inputs ArrivalMessage turns into the player's text.
 */
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Mirroring;
using InvasionMod.Core.Domain.Stash;

namespace InvasionMod.Core.Application.UseCases
{
    public sealed class RestoreStashedItems
    {
        private readonly IInventoryGateway _inventory;
        private readonly IStash _stash;
        private readonly IGraveGateway _grave;
        private readonly IModLogger _log;
        /// <summary>
        /// Items the inventory refused during the current Execute; cleared at its start so counts
        /// never carry over from an earlier run.
        /// </summary>
        private readonly List<StashedItem> _lost = new List<StashedItem>();

        public RestoreStashedItems(IInventoryGateway inventory, IStash stash, IGraveGateway grave, IModLogger log)
        {
            _inventory = inventory;
            _stash = stash;
            _grave = grave;
            _log = log;
        }

        public int Buried { get; private set; }
        public int NotDelivered { get; private set; }

        // What the player sees on arrival.
        // Null when there is nothing to say.
        public static string ArrivalMessage(int inInventory, int inGrave, int notDelivered, string reward)
        {
            var parts = new List<string>(3);
            // The reward wording is used only when everything landed in the inventory, and the
            // reward counts as one of those items, so 3 in the inventory gives the reward line
            // plus "2 item(s) set aside are back too".
            if (reward != null && inGrave == 0 && notDelivered == 0 && inInventory > 0)
            {
                parts.Add("Invasion reward: " + reward + ". It is in your inventory.");
                if (inInventory > 1) parts.Add((inInventory - 1) + " item(s) set aside are back too.");
            }
            else if (inInventory > 0)
            {
                parts.Add(inInventory + " item(s) from your last invasion are back in your inventory.");
            }

            string tail = reward == null ? string.Empty : ", maybe your reward (" + reward + "),";
            if (inGrave > 0)
            {
                parts.Add("Your inventory is full: " + inGrave + " item(s)" + tail +
                          " are in a tombstone at your feet.");
            }
            if (notDelivered > 0)
            {
                // The reward hint goes on one line only: the tombstone line when there is one,
                // otherwise this one.
                parts.Add(notDelivered + " item(s)" + (inGrave > 0 ? string.Empty : tail) +
                          " could not be delivered. They stay saved and are tried again the next time you load your world.");
            }
            return parts.Count == 0 ? null : string.Join(" ", parts);
        }

        public int Execute()
        {
            _lost.Clear();
            Buried = 0;
            NotDelivered = 0;

            if (!_inventory.HasLocalPlayer) return 0;

            IReadOnlyList<StashedItem> items = _stash.Load();
            if (items == null || items.Count == 0) return 0;

            // Everything goes to the inventory first. Only the ones that do not fit go to the grave.
            int total = items.Count;
            for (int i = 0; i < items.Count; i++)
            {
                StashedItem entry = items[i];
                // Items Add refuses are kept here for the grave.
                if (!_inventory.Add(entry)) _lost.Add(entry);
            }
            _inventory.NotifyChanged();

            IReadOnlyList<StashedItem> unplaced = _lost;
            // A null answer from Bury means every refused item counts as not delivered. Buried is
            // the difference: 5 refused with 2 returned unplaced gives Buried 3 and NotDelivered
            // 2.
            if (_lost.Count > 0) unplaced = _grave.Bury(_lost) ?? _lost;

            Buried = _lost.Count - unplaced.Count;
            NotDelivered = unplaced.Count;

            // What could not be given back stays saved, for the next world.
            if (unplaced.Count == 0) _stash.Clear();
            else _stash.Replace(unplaced);
            _inventory.SaveProfile();

            if (_lost.Count == 0)
            {
                _log.Info("Mochila restaurada: " + total + " item(s) de vuelta.");
            }
            else
            {
                var texts = new List<string>(unplaced.Count);
                for (int i = 0; i < unplaced.Count; i++) texts.Add(unplaced[i].Name);

                _log.Info("Mochila restaurada: " + (total - _lost.Count) + " item(s) en la mochila, " +
                          Buried + " en una tumba (no entraban)" +
                          (unplaced.Count == 0 ? "." : ", y " + unplaced.Count +
                           " sin entregar (el item no existe en este juego, o no hubo tumba): " +
                           string.Join(", ", texts) + ". Siguen en el archivo del mod (" + _stash.Location +
                           ") y se reintenta en la proxima carga."));
            }
            // Returns how many items were loaded from the stash, not how many were placed. It is 0
            // when there is no local player or the stash is empty.
            return total;
        }
    }
}
