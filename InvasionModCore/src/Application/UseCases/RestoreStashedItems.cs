using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Stash;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Devuelve al inventario lo que el invasor trajo al invadir un mundo ajeno.
    /// Equipado vuelve equipado; lo que no
    /// entra por mochila llena, peso o un nivel minimo mas alto que el del
    /// jugador se entierra en una tumba sin ZNetView junto a su inventario, con
    /// un mensaje, y el sellado del recogedor lo guarda. Las caidas de este
    /// jugador quedan anotadas en el archivo del stash en el mismo instante de
    /// cada una (BepInEx cablea el evento), asi que lo que murio en la sesion
    /// entre en la proxima aparicion, sea o no misma invasion.
    /// </summary>
    public sealed class RestoreStashedItems
    {
        private readonly IInventoryGateway _inventory;
        private readonly IStash _stash;
        private readonly IGraveGateway _grave;
        private readonly IModLogger _log;
        private readonly List<StashedItem> _lost = new List<StashedItem>();

        public RestoreStashedItems(
            IInventoryGateway inventory,
            IStash stash,
            IGraveGateway grave,
            IModLogger log)
        {
            _inventory = inventory;
            _stash = stash;
            _grave = grave;
            _log = log;
        }

        /// <summary>
        /// Lo ultimo que corrio Execute, para el aviso de llegada. Los dos estan
        /// en cero si en el mundo donde ocurrio no hacia falta restaurar nada
        /// (que es la norma: el stash rebota en cada carga). Se pueblan al final
        /// y no al principio, porque entre carga y carga el juego guarda el
        /// perfil y una caida durante el viaje deja un stash con lo de la caida:
        /// el aviso lo leia antes de ponerlo al dia y otra carga entraba y no
        /// decia nada.
        /// </summary>
        public int Buried { get; private set; }

        public int NotDelivered { get; private set; }

        /// <summary>
        /// El mensaje que se muestra en el mundo de origen al terminar el viaje del
        /// invasor. <paramref name="inInventory"/> cuenta lo
        /// que volvio vivo: en una victoria tambien el premio del juego, que ya esta
        /// adentro por el pickup y no cabe ni caminando a la tumba. Las partes se
        /// arman en ingles, que es el idioma del juego y el de los demas mensajes del
        /// mod. <paramref name="reward"/> es el nombre de lo que entro en la mochila
        /// como premio, o null si no entro premio.
        /// </summary>
        public static string ArrivalMessage(int inInventory, int inGrave, int notDelivered, string reward)
        {
            var parts = new List<string>(3);
            // The reward wording is used only when everything came back to the inventory.
            // inInventory includes the reward, so 4 with a reward gives the reward line plus 3
            // set-aside items.
            if (reward != null && inGrave == 0 && notDelivered == 0 && inInventory > 0)
            {
                parts.Add($"Invasion reward: {reward}. It is in your inventory.");
                if (inInventory > 1)
                {
                    parts.Add($"{inInventory - 1} item(s) set aside are back too.");
                }
            }
            else if (inInventory > 0)
            {
                parts.Add($"{inInventory} item(s) from your last invasion are back in your inventory.");
            }

            // The reward is mentioned at most once: in the tombstone line if there is one,
            // otherwise in the not-delivered line.
            var forReward = reward == null ? string.Empty : $", maybe your reward ({reward}),";

            if (inGrave > 0)
            {
                parts.Add($"Your inventory is full: {inGrave} item(s){forReward} are in a tombstone at your feet.");
            }

            if (notDelivered > 0)
            {
                // Lo que ya fue a una tumba no se trata por el archivo: queda anotado
                // ahi y se habria escrito dos veces. Reusar la cuenta del archivo era
                // exactamente el error del informe de mochila.
                parts.Add($"{notDelivered} item(s)" + (inGrave > 0 ? string.Empty : forReward) + " could not be delivered. They stay saved and are tried again the next time you load your world.");
            }

            // Returns null, not an empty string, when there is nothing to report.
            return parts.Count == 0 ? null : string.Join(" ", parts);
        }

        /// <returns>Cuantos items se pasaron a la mochila.</returns>
        public int Execute()
        {
            // Reset at the start, so any early return leaves both counters at zero for this call.
            _lost.Clear();
            Buried = 0;
            NotDelivered = 0;

            // Without a local player nothing is loaded, and the stash stays as it is for a later
            // call.
            if (!_inventory.HasLocalPlayer)
            {
                return 0;
            }

            var restored = _stash.Load();
            if (restored == null || restored.Count == 0)
            {
                return 0;
            }

            // Counts every loaded item, including those later buried or not delivered; this is the
            // value returned.
            var returned = restored.Count;

            foreach (var item in restored)
            {
                if (!_inventory.Add(item))
                {
                    _lost.Add(item);
                }
            }

            // The inventory is notified once after all the adds, not once per item.
            _inventory.NotifyChanged();

            IReadOnlyList<StashedItem> notDelivered = _lost;
            if (_lost.Count > 0)
            {
                // Bury returns what it could not bury. A null result is treated as nothing buried,
                // so every lost item stays undelivered.
                notDelivered = _grave.Bury(_lost) ?? _lost;
            }

            // For example, 5 lost with 2 returned by Bury gives Buried 3 and NotDelivered 2.
            Buried = _lost.Count - notDelivered.Count;
            NotDelivered = notDelivered.Count;
            // The stash is cleared only when everything reached the inventory or a tombstone.
            // Otherwise only the undelivered items are kept, so buried items are never restored
            // twice.
            if (notDelivered.Count == 0)
            {
                _stash.Clear();
            }
            else
            {
                // Sin tumba posible (no hay ZNetScene en este invocador): conserva
                // lo que aun no se puede entregar, condicion incluida, y
                // lo vuelve a intentar en la proxima aparicion.
                _stash.Replace(notDelivered);
            }

            // El perfil del invasor se corrigio en memoria, pero el archivo en
            // disco seguia el inventario de la derrota hasta la siguiente vez
            // que el juego guardara: si el invasor moria o se iba dos mundos
            // despues, se perdia lo restaurado.
            _inventory.SaveProfile();

            // _lost is empty only when every item went into the inventory; the fuller log covers
            // tombstone and undelivered counts.
            if (_lost.Count == 0)
            {
                _log.Info($"Mochila restaurada: {returned} item(s) de vuelta.");
            }
            else
            {
                var names = new List<string>(notDelivered.Count);
                for (var i = 0; i < notDelivered.Count; i++)
                {
                    names.Add(notDelivered[i].Name);
                }

                _log.Info(
                    $"Mochila restaurada: {returned - _lost.Count} item(s) en la mochila, {Buried} en una tumba (no entraban)" +
                    (notDelivered.Count == 0
                        ? "."
                        : $", y {notDelivered.Count} sin entregar (el item no existe en este juego, o no hubo tumba): {string.Join(", ", names)}. Siguen en el archivo del mod ({_stash.Location}) y se reintenta en la proxima carga."));
            }

            return returned;
        }
    }
}
