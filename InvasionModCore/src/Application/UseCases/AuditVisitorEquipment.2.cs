using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Auditing;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Tiers;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Audita lo que llevan equipado los invasores (host) a partir de <see cref="IEquipmentSource"/>.
    ///
    /// El anuncio es de CAMBIO de estado del informe, no periodico. Un equipo limpio solo queda en el
    /// Log; un equipo por encima del tope se avisa en el Log y en el chat.
    /// Con <see cref="AuditAction.Kick"/> el invasor se saca una sola vez via <see cref="IVisitorExpeller"/>.
    /// </summary>
    public sealed class AuditVisitorEquipment
    {
        private readonly IEquipmentSource _equipment;
        private readonly IVisitorExpeller _expeller;
        private readonly ProgressionGate _gate;
        private readonly IProgressionNotifier _notifier;
        private readonly IModLogger _log;
        /// <summary>
        /// Last signature reported per peer, so chat and log only hear about a change in a
        /// visitor's report, not every audit pass.
        /// </summary>
        private readonly Dictionary<long, string> _lastReport = new Dictionary<long, string>();
        /// <summary>
        /// Peers already expelled since the last reset. This keeps a visitor who stays non-clean
        /// from being expelled again on every pass.
        /// </summary>
        private readonly HashSet<long> _kicked = new HashSet<long>();

        public AuditVisitorEquipment(IEquipmentSource equipment, IVisitorExpeller expeller,
            ProgressionGate gate, IProgressionNotifier notifier, IModLogger log)
        {
            _equipment = equipment;
            // Only the expeller is null-checked here; the other dependencies are used without a
            // check.
            _expeller = expeller ?? throw new ArgumentNullException(nameof(expeller));
            _gate = gate;
            _notifier = notifier;
            _log = log;
        }

        /// <summary>Peers cuyo equipo se llego a informar.</summary>
        public IReadOnlyCollection<long> AuditedPlayers { get { return _lastReport.Keys; } }

        /// <param name="worldTier">Tier del mundo del host (donde estan los invasores).</param>
        public int Execute(int worldTier, AuditAction action)
        {
            return Execute(worldTier, _ => action);
        }

        /// <summary>
        /// Variante que resuelve la accion POR invasor.
        /// Devuelve los invasores con al menos una violacion.
        /// </summary>
        public int Execute(int worldTier, Func<long, AuditAction> actionFor)
        {
            return Execute(worldTier, actionFor, _ => true);
        }

        /// <summary>
        /// <paramref name="ready"/> excluye de la auditoria a los peers cuyo informe aun no debe
        /// tenerse en cuenta.
        /// </summary>
        public int Execute(int worldTier, Func<long, AuditAction> actionFor, Func<long, bool> ready)
        {
            // A null list from the source counts as no visitors: nothing is audited and 0 is
            // returned.
            IReadOnlyList<RemoteEquipment> remotes = _equipment.ReadRemotes();
            if (remotes == null) return 0;
            int found = 0;
            for (int i = 0; i < remotes.Count; i++)
            {
                // Peers that are not ready are skipped entirely, so their last report and kick
                // state stay as they were until they become ready.
                if (!ready(remotes[i].Peer)) continue;
                if (Apply(remotes[i], worldTier, actionFor(remotes[i].Peer))) found++;
            }
            return found;
        }

        /// <summary>
        /// Returns true when the visitor has at least one slot above the world tier. Reporting and
        /// expelling happen as side effects.
        /// </summary>
        private bool Apply(RemoteEquipment remote, int worldTier, AuditAction action)
        {
            var violations = new List<EquipmentViolation>(4);
            for (int s = 0; s < remote.Slots.Count; s++)
            {
                EquipmentSlot slot = remote.Slots[s];
                if (string.IsNullOrEmpty(slot.ItemName)) continue;   // slot vacio
                // Any slot whose tier is strictly greater than the world tier is a violation. An
                // item at exactly the world tier passes.
                int tier = _gate.TierOf(slot.ItemName);
                if (tier > worldTier) violations.Add(new EquipmentViolation(slot.SlotName, slot.ItemName, tier));
            }

            var verdict = new AuditVerdict(remote.PlayerName, violations, worldTier);
            string signature = verdict.Signature;

            // Anunciamos el CAMBIO de estado, no repetimos.
            string previous;
            // A peer with no stored signature counts as changed. So the first report for a peer is
            // always announced, clean or not.
            bool changed = !_lastReport.TryGetValue(remote.Peer, out previous) || previous != signature;
            // The signature is stored even when unchanged, so a later return to a previous state
            // is announced again.
            _lastReport[remote.Peer] = signature;

            if (changed)
            {
                // A clean result goes only to the log and is never sent to chat.
                if (verdict.Clean)
                {
                    _log.Info($"'{remote.PlayerName}': equipo dentro del tope ({TierScale.Name(worldTier)}).");
                }
                else
                {
                    string line = $"'{remote.PlayerName}' has gear above the cap ({TierScale.Name(worldTier)}): {signature}";
                    _log.Warning(line);
                    _notifier.NotifyPlayer(line);
                }
            }

            // _kicked.Add is checked last, so a peer is recorded as kicked only when it is
            // actually expelled. A clean pass or a non-Kick action does not use up the one
            // expulsion.
            if (!verdict.Clean && action == AuditAction.Kick && _kicked.Add(remote.Peer))
            {
                _log.Warning($"Expulsando a '{remote.PlayerName}': equipo por encima del tope.");
                _expeller.Expel(remote.Peer, "you have something equipped above what this world allows ("
                    + TierScale.Name(worldTier) + "): " + signature);
            }

            return !verdict.Clean;
        }

        /// <summary>Olvida los informes y expulsiones anteriores.</summary>
        public void ResetReports()
        {
            // Both sets are cleared together, so after a reset a still-violating peer is announced
            // and can be expelled again.
            _lastReport.Clear();
            _kicked.Clear();
        }
    }
}
