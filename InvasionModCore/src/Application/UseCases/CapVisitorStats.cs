// Decides, for the local player, which skill levels and which food count: hosted worlds always, the invader's world only.

using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    public sealed class CapVisitorStats
    {
        private readonly VisitSession _session;
        private readonly ISessionContext _context;
        private readonly ProgressionGate _gate;
        private readonly IProgressionNotifier _notifier;
        private readonly IModLogger _log;

        // Foods heard of, so each unknown one is reported once: not once per meal.
        private readonly HashSet<string> _foodsReported = new HashSet<string>(StringComparer.Ordinal);

        public CapVisitorStats(VisitSession session, ISessionContext context, ProgressionGate gate,
            IProgressionNotifier notifier, IModLogger log)
        {
            _session = session ?? throw new ArgumentNullException("session");
            _context = context ?? throw new ArgumentNullException("context");
            _gate = gate ?? throw new ArgumentNullException("gate");
            _notifier = notifier ?? throw new ArgumentNullException("notifier");
            _log = log ?? throw new ArgumentNullException("log");
        }

        /// <summary>
        /// Whether the stats of the player here belong to someone else's world.
        /// </summary>
        public bool IsActive => _session.InForeignWorld && _session.IsInvader && !_context.IsHost;

        /// <summary>
        /// Levels pass through untouched unless this client is an invader in someone else's world
        /// and is not the host.
        /// </summary>
        public float CapSkill(int skill, float level)
        {
            return IsActive ? _session.HostSkills.Cap(skill, level) : level;
        }

        /// <summary>
        /// Whether a meal of this food enters the calculation in the current session.
        /// </summary>
        public bool FoodCounts(string foodItemName)
        {
            // Outside a visit, or for an unnamed food, every meal counts.
            if (!IsActive || string.IsNullOrEmpty(foodItemName))
            {
                return true;
            }

            int tier = _gate.TierOf(foodItemName);
            // Food at exactly the session tier counts. Only food above it is excluded.
            if (tier <= _session.Tier)
            {
                return true;
            }

            // The set is keyed by exact item name, so each over-cap food is logged and notified
            // once per Reset. It still fails to count on every meal.
            if (_foodsReported.Add(foodItemName))
            {
                _log.Info("Comida por encima del tope (" + TierScale.Name(_session.Tier) +
                    "): " + foodItemName + " (" + TierScale.Name(tier) + ") no suma mientras estes de visita.");
                _notifier.NotifyPlayer("A food you brought does not count in this world (it allows up to " +
                    TierScale.Name(_session.Tier) + "). It counts again in your own world.");
            }

            return false;
        }

        /// <summary>
        /// Whether this committed guardian power may take effect in this session.
        /// </summary>
        public bool CanUseGuardianPower(string powerName)
        {
            // Outside a visit every power is allowed. During a visit GuardianPowerTable decides by
            // the session tier.
            return !IsActive || GuardianPowerTable.Allows(powerName, _session.Tier);
        }

        public void NotifyPowerBlocked(string powerName)
        {
            _notifier.NotifyPlayer("Your boss power cannot be used in this world (it allows up to " +
                TierScale.Name(_session.Tier) + "). It works again in your own world.");
            _log.Info("Poder de jefe bloqueado de visita: " + powerName + ".");
        }

        /// <summary>
        /// This only forgets which foods were reported. It does not change whether they count.
        /// </summary>
        public void Reset()
        {
            _foodsReported.Clear();
        }
    }
}
