/*
 * Rewards the local player for killing another player during an active invasion, with a stack of
 * 50 of one randomly picked item. An invader's reward always goes to the stash. Anyone else gets
 * it in the inventory when possible, and in the stash when there is no local player or Add fails.
 * The returned banner text says which of the three places it went to, and null means no reward.
 */
using System;
using InvasionMod.Core.Domain.Stash;
using InvasionMod.Core.Domain.Rewards;
using InvasionMod.Core.Domain.Visit;
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Core.Application.UseCases
{
    public sealed class GrantKillReward
    {
        readonly VisitSession _visit;
        readonly InvasionStatusProvider _status;
        readonly IInventoryGateway _inventory;
        readonly IStash _stash;
        readonly Func<double> _random;
        readonly IModLogger _log;
        public GrantKillReward(VisitSession visit, InvasionStatusProvider status,
            IInventoryGateway inventory, IStash stash, Func<double> random, IModLogger log)
        {
            _visit = visit ?? throw new System.ArgumentNullException("visit");
            _status = status ?? throw new System.ArgumentNullException("status");
            _inventory = inventory ?? throw new System.ArgumentNullException("inventory");
            _stash = stash ?? throw new System.ArgumentNullException("stash");
            _random = random ?? throw new System.ArgumentNullException("random");
            _log = log ?? throw new System.ArgumentNullException("log");
        }

        // Where the item ended up, for the kill banner.

        /// <summary>In the bag, spendable now.</summary>
        public static string InInventory(string reward) { return "Reward: " + reward + "."; }

        /// <summary>Invading: queued until you are back in your world.</summary>
        public static string AtHome(string reward) { return "Reward: " + reward + ", delivered when you arrive at your world."; }

        /// <summary>At home with a full bag: queued for the next load.</summary>
        public static string InventoryFull(string reward) { return "Reward: " + reward + ". Your inventory is full: it is delivered the next time you load your world."; }

        /// <summary>
        /// Returns null unless the local peer is the killer, the victim is someone else and an
        /// invasion is active; a killer of 0 means no player did it.
        /// </summary>
        public string Execute(long victimPeer, long localPeer, long killerPeer)
        {
            if (killerPeer == 0 || killerPeer != localPeer || victimPeer == localPeer
                || !_status.InvasionActive)
            {
                return null;
            }
            // The table turns the random draw into an index, and that index gives both the prefab
            // and the display name.
            int pick = KillRewardTable.Pick(_random());
            string prefab = KillRewardTable.Prefab(pick);
            string name = KillRewardTable.DisplayName(pick);
            StashedItem item = new StashedItem
            {
                Name = prefab,
                Stack = 50,
                Durability = 100f,
                Quality = 1,
                Variant = 0,
                WorldLevel = 0,
                CrafterId = 0,
                CrafterName = string.Empty
            };
            // An invader gets it back home; otherwise it goes in the bag, and to the
            // stash for the next load when the bag is full.
            bool deliveredAtHome = _visit.IsInvader;
            // Thanks to short-circuiting, an invader never touches the inventory, and Add is only
            // tried when a local player exists. NotifyChanged follows only a successful Add.
            if (!deliveredAtHome && _inventory.HasLocalPlayer && _inventory.Add(item))
            {
                _inventory.NotifyChanged();
                _log.Info("Recompensa por matar a un jugador: " + name + " (" + prefab + "), en la mochila.");
                return InInventory(name);
            }
            if (!_stash.Append(new[] { item }))
            {
                _log.Error("Recompensa por matar a un jugador: no se pudo guardar " + name + " (" + prefab + ").");
                return null;
            }
            _log.Info("Recompensa por matar a un jugador: " + name + " (" + prefab + "), "
                + (deliveredAtHome ? "se entrega al volver a casa." : "no entro en la mochila, se entrega en la proxima carga."));
            // A non-invader reaching this point had a full bag or no local player, and both cases
            // get the InventoryFull text.
            return deliveredAtHome ? AtHome(name) : InventoryFull(name);
        }
    }
}
