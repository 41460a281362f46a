using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Visit;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Tiers;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Acota lo que cuenta para el invasor mientras esta de visita: sus skills al nivel del host,
    /// la comida y los poderes de jefe al tope del mundo que visita. Fuera de la visita no se toca nada.
    /// </summary>
    public sealed class CapVisitorStats
    {
        private readonly VisitSession _session;
        private readonly ISessionContext _context;
        private readonly ProgressionGate _gate;
        private readonly IProgressionNotifier _notifier;
        private readonly IModLogger _log;
        /// <summary>
        /// Food names already warned about, compared ordinally. Each over-tier food warns once per
        /// Reset, while FoodCounts keeps returning false for it.
        /// </summary>
        private readonly HashSet<string> _foodsReported = new HashSet<string>(StringComparer.Ordinal);

        public CapVisitorStats(VisitSession session, ISessionContext context, ProgressionGate gate,
            IProgressionNotifier notifier, IModLogger log)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
            _notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>El tapado solo vale de invasor de visita (no en host ni en el mundo propio).</summary>
        public bool IsActive { get { return _session.InForeignWorld && !_context.IsHost; } }

        /// <summary>
        /// Nivel de visita de una skill: el que permiten las skills del HOST en este mundo
        /// (HostSkills.Cap). Fuera de la visita se devuelve el nivel real intacto.
        /// </summary>
        public float CapSkill(int skill, float level)
        {
            // The host's skills decide the cap, not the world tier. Outside a visit the real level
            // passes through untouched.
            return IsActive ? _session.HostSkills.Cap(skill, level) : level;
        }

        /// <summary>
        /// Sanar / bonus de estamina de comida: false si la comida es de mas tier que el mundo.
        /// Sin nombre o fuera de la visita, no se bloquea.
        /// </summary>
        public bool FoodCounts(string foodItemName)
        {
            // A missing food name never blocks, so an unnamed food always counts.
            if (!IsActive || string.IsNullOrEmpty(foodItemName)) return true;
            int tier = _gate.TierOf(foodItemName);
            // A food at exactly the visited world's tier still counts; only strictly higher tiers
            // are blocked.
            if (tier <= _session.Tier) return true;
            if (_foodsReported.Add(foodItemName))
            {
                _log.Info($"Comida por encima del tope ({TierScale.Name(_session.Tier)}): {foodItemName} "
                    + $"({TierScale.Name(tier)}) no suma mientras estes de visita.");
                _notifier.NotifyPlayer($"A food you brought does not count in this world (it allows up to "
                    + $"{TierScale.Name(_session.Tier)}). It counts again in your own world.");
            }
            return false;
        }

        /// <summary>
        /// El poder de jefe se puede usar si la tabla lo permite en el tier de ESTA visita.
        /// Ver <see cref="Domain.Progression.GuardianPowerTable"/>.
        /// </summary>
        public bool CanUseGuardianPower(string powerName)
        {
            // Outside a visit every power is allowed; during one, the table is asked with the
            // visit tier, not the player's own.
            return !IsActive || GuardianPowerTable.Allows(powerName, _session.Tier);
        }

        /// <summary>Aviso al tratar de usar un poder prohibido en este mundo.</summary>
        public void NotifyPowerBlocked(string powerName)
        {
            // This notifies on every call, unlike food, which warns only once per name.
            _notifier.NotifyPlayer($"Your boss power cannot be used in this world (it allows up to "
                + $"{TierScale.Name(_session.Tier)}). It works again in your own world.");
            _log.Info($"Poder de jefe bloqueado de visita: {powerName}.");
        }

        /// <summary>Limpia los avisos de comida para reportar de nuevo.</summary>
        public void Reset()
        {
            _foodsReported.Clear();
        }
    }
}
