/*
 * Picks an idol of the current visit tier and queues it in the stash, to be handed over later
 * rather than placed in the inventory now. A random draw chooses between the two kinds.
 */
using System;
using InvasionMod.Core.Domain.Rewards;
using InvasionMod.Core.Domain.Stash;
using InvasionMod.Core.Domain.Visit;
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Core.Application.UseCases
{
    public sealed class GrantInvasionReward
    {
        readonly VisitSession _visit;
        readonly IStash _stash;
        readonly Func<double> _random;
        readonly IModLogger _log;

        public GrantInvasionReward(VisitSession visit, IStash stash, Func<double> random, IModLogger log)
        {
            _visit = visit ?? throw new System.ArgumentNullException("visit");
            _stash = stash ?? throw new System.ArgumentNullException("stash");
            _random = random ?? throw new System.ArgumentNullException("random");
            _log = log ?? throw new System.ArgumentNullException("log");
        }

        /// <summary>Queues an idol of the visit's tier, one of two kinds at even odds,
        /// and returns its name. Null when nothing could be queued.</summary>
        public string Execute()
        {
            int tier = _visit.Tier;
            // A draw below 0.5 picks the second kind: 0.3 gives the second and 0.7 the first.
            bool second = _random() < 0.5;
            string prefab = IdolTable.Prefab(tier, second);
            string name = IdolTable.DisplayName(tier, second);

            StashedItem item = new StashedItem
            {
                Name = prefab,
                Stack = 1,
                Durability = 100f,
                Quality = 1,
                Variant = 0,
                WorldLevel = 0,
                CrafterId = 0,
                CrafterName = string.Empty
            };
            // If the append fails, the error is logged, null is returned and nothing is retried
            // here.
            if (!_stash.Append(new[] { item }))
            {
                _log.Error("Recompensa: no se pudo guardar el " + name + " (" + prefab + ").");
                return null;
            }
            _log.Info("Recompensa: " + name + " (" + prefab + "), se entrega al volver a casa.");
            return name;
        }
    }
}
