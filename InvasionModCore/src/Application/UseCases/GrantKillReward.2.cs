using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Rewards;
using InvasionMod.Core.Domain.Stash;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Recompensa por matar a otro jugador durante una invasion activa: una pila de 50 segun
    /// <see cref="KillRewardTable"/>.
    ///
    /// Entrega: quien no es invasor la recibe en la mochila si entra; si no entra, o si es invasor,
    /// va al archivo y se entrega al volver a casa o en la proxima carga.
    /// </summary>
    public sealed class GrantKillReward
    {
        private readonly VisitSession _visit;
        private readonly InvasionStatusProvider _status;
        private readonly IInventoryGateway _inventory;
        private readonly IStash _stash;
        private readonly Func<double> _random;
        private readonly IModLogger _log;

        public GrantKillReward(VisitSession visit, InvasionStatusProvider status, IInventoryGateway inventory,
            IStash stash, Func<double> random, IModLogger log)
        {
            _visit = visit ?? throw new ArgumentNullException(nameof(visit));
            _status = status ?? throw new ArgumentNullException(nameof(status));
            _inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
            _stash = stash ?? throw new ArgumentNullException(nameof(stash));
            _random = random ?? throw new ArgumentNullException(nameof(random));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }


        public static string InInventory(string reward)
        {
            return "Reward: " + reward + ".";
        }

        public static string AtHome(string reward)
        {
            return "Reward: " + reward + ", delivered when you arrive at your world.";
        }

        public static string InventoryFull(string reward)
        {
            return "Reward: " + reward + ". Your inventory is full: it is delivered the next time you load your world.";
        }

        /// <returns>Mensaje de la recompensa para el jugador, o null si no aplica o la entrega fallo.</returns>
        public string Execute(long victimPeer, long localPeer, long killerPeer)
        {
            // Counts only a kill made by the local player on someone else. Killer 0 or a self-kill
            // gets nothing.
            bool thisKill = killerPeer != 0L && killerPeer == localPeer && victimPeer != localPeer;
            // Outside an active invasion kills give no reward.
            if (!thisKill || !_status.InvasionActive) return null;
            // The random value picks the tier, not the visit tier, so the reward is independent of
            // the world's tier.
            int tier = KillRewardTable.Pick(_random());
            string prefab = KillRewardTable.Prefab(tier);
            string reward = KillRewardTable.DisplayName(tier);
            StashedItem item = new StashedItem
            {
                Name = prefab, Stack = 50, Durability = 100f, Quality = 1,
                Variant = 0, WorldLevel = 0, CrafterId = 0L, CrafterName = string.Empty,
            };
            bool invader = _visit.IsInvader;
            // Invaders never receive it in the backpack, even if it would fit, so they do not
            // carry loot into a foreign world.
            if (!invader && _inventory.HasLocalPlayer && _inventory.Add(item))
            {
                _inventory.NotifyChanged();
                _log.Info("Recompensa por matar a un jugador: " + reward + " (" + prefab + "), en la mochila.");
                return InInventory(reward);
            }
            // A failed backpack add, or an invader, falls back to the stash. Only a failed Append
            // loses the reward and returns null.
            if (!_stash.Append(new[] { item }))
            {
                _log.Error("Recompensa por matar a un jugador: no se pudo guardar " + reward + " (" + prefab + ").");
                return null;
            }
            _log.Info("Recompensa por matar a un jugador: " + reward + " (" + prefab
                + "), " + (invader ? "se entrega al volver a casa." : "no entro en la mochila, se entrega en la proxima carga."));
            // The invader and full-inventory messages differ because delivery happens at different
            // moments.
            return invader ? AtHome(reward) : InventoryFull(reward);
        }
    }
}
