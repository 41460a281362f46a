using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Rewards;
using InvasionMod.Core.Domain.Stash;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Victoria: el idolo segun la tabla del tier de la invasion, con un 50% de sacar el segundo
    /// (<see cref="IdolTable"/> + <c>random</c> inyectado). El idolo se guarda como
    /// <see cref="StashedItem"/> y se entrega al volver a casa. Si la entrega no se persiste
    /// devuelve null.
    /// </summary>
    public sealed class GrantInvasionReward
    {
        private readonly VisitSession _visit;
        private readonly IStash _stash;
        private readonly Func<double> _random;
        private readonly IModLogger _log;

        public GrantInvasionReward(VisitSession visit, IStash stash, Func<double> random, IModLogger log)
        {
            _visit = visit ?? throw new ArgumentNullException(nameof(visit));
            _stash = stash ?? throw new ArgumentNullException(nameof(stash));
            _random = random ?? throw new ArgumentNullException(nameof(random));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>Nombre del idolo ganado, o null si la entrega fallo.</summary>
        public string Execute()
        {
            int tier = _visit.Tier;
            // The second idol is chosen when random() < 0.5. With random in [0,1) that is a 50%
            // chance.
            bool second = _random() < 0.5;
            string prefab = IdolTable.Prefab(tier, second);
            string reward = IdolTable.DisplayName(tier, second);
            // A single fresh idol, no crafter, quality 1, full durability.
            StashedItem item = new StashedItem
            {
                Name = prefab, Stack = 1, Durability = 100f, Quality = 1,
                Variant = 0, WorldLevel = 0, CrafterId = 0L, CrafterName = string.Empty,
            };
            // It always goes to the stash, never to the inventory, so it is delivered when the
            // player returns home.
            if (!_stash.Append(new[] { item }))
            {
                _log.Error($"Recompensa: no se pudo guardar el {reward} ({prefab}).");
                return null;
            }
            _log.Info($"Recompensa: {reward} ({prefab}), se entrega al volver a casa.");
            return reward;
        }
    }
}
