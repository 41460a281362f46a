// Audits each visitor's equipment against the host's cap: reports a person once, when their equipment changes, clean or not.

using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Auditing;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Tiers;

namespace InvasionMod.Core.Application.UseCases
{
    public sealed class AuditVisitorEquipment
    {
        private readonly IEquipmentSource _equipment;
        private readonly IVisitorExpeller _expeller;
        private readonly ProgressionGate _gate;
        private readonly IProgressionNotifier _notifier;
        private readonly IModLogger _log;

        // What was reported last, per player: the first sample always reports, because "checked, all clean" is information the host needs too.
        private readonly Dictionary<long, string> _lastReport = new Dictionary<long, string>();

        /// <summary>
        /// Peers already expelled: each is kicked at most once until ResetReports, however many
        /// passes still see it over the cap.
        /// </summary>
        private readonly HashSet<long> _kicked = new HashSet<long>();

        public AuditVisitorEquipment(IEquipmentSource equipment, IVisitorExpeller expeller, ProgressionGate gate,
            IProgressionNotifier notifier, IModLogger log)
        {
            _equipment = equipment;
            _expeller = expeller ?? throw new ArgumentNullException("expeller");
            _gate = gate;
            _notifier = notifier;
            _log = log;
        }

        /// <summary>
        /// The peers audited since the last reset.
        /// </summary>
        public IReadOnlyCollection<long> AuditedPlayers => _lastReport.Keys;

        /// <summary>
        /// One audit pass: for each visitor seen by the camera, a verdict, then the action.
        /// </summary>
        public int Execute(int worldTier, AuditAction action)
        {
            return Execute(worldTier, _ => action);
        }

        /// <summary>
        /// The same pass with the destination decided per person.
        /// </summary>
        public int Execute(int worldTier, Func<long, AuditAction> actionFor)
        {
            return Execute(worldTier, actionFor, _ => true);
        }

        /// <summary>
        /// Returns how many peers are over the cap in this pass, not how many items. Peers that are
        /// not ready are neither counted nor reported.
        /// </summary>
        public int Execute(int worldTier, Func<long, AuditAction> actionFor, Func<long, bool> ready)
        {
            IReadOnlyList<RemoteEquipment> remotes = _equipment.ReadRemotes();
            if (remotes == null)
            {
                return 0;
            }

            int offences = 0;
            for (int i = 0; i < remotes.Count; i++)
            {
                // A peer with no identity yet cannot be matched to its equipment, so the audit waits until the peer is known.
                if (ready(remotes[i].Peer) && Apply(remotes[i], worldTier, actionFor(remotes[i].Peer)))
                {
                    offences++;
                }
            }

            return offences;
        }

        /// <returns>True when this peer is currently over the cap.</returns>
        private bool Apply(RemoteEquipment remote, int worldTier, AuditAction action)
        {
            List<EquipmentViolation> violations = new List<EquipmentViolation>(4);
            for (int i = 0; i < remote.Slots.Count; i++)
            {
                EquipmentSlot slot = remote.Slots[i];
                if (string.IsNullOrEmpty(slot.ItemName))
                {
                    continue;
                }

                int itemTier = _gate.TierOf(slot.ItemName);
                // Empty slots are skipped. Only items strictly above the world tier count.
                if (itemTier > worldTier)
                {
                    violations.Add(new EquipmentViolation(slot.SlotName, slot.ItemName, itemTier));
                }
            }

            AuditVerdict verdict = new AuditVerdict(remote.PlayerName, violations, worldTier);
            string signature = verdict.Signature;

            string previous;
            // The signature is stored before acting, so a verdict that stays the same is not
            // logged or notified again on later passes.
            bool changed = !_lastReport.TryGetValue(remote.Peer, out previous) || previous != signature;
            _lastReport[remote.Peer] = signature;

            if (changed)
            {
                if (verdict.Clean)
                {
                    _log.Info("'" + remote.PlayerName + "': equipo dentro del tope (" + TierScale.Name(worldTier) + ").");
                }
                else
                {
                    string message = "'" + remote.PlayerName + "' has gear above the cap (" +
                        TierScale.Name(worldTier) + "): " + signature;
                    _log.Warning(message);
                    _notifier.NotifyPlayer(message);
                }
            }

            // The kick does not depend on whether the verdict changed. A peer that turns to Kick
            // while already over the cap is still expelled once.
            if (!verdict.Clean && action == AuditAction.Kick && _kicked.Add(remote.Peer))
            {
                _log.Warning("Expulsando a '" + remote.PlayerName + "': equipo por encima del tope.");
                _expeller.Expel(remote.Peer, "you have something equipped above what this world allows (" +
                    TierScale.Name(worldTier) + "): " + signature);
            }

            // This reports over-cap status even when the action is not Kick or the peer was
            // already expelled.
            return !verdict.Clean;
        }

        /// <summary>
        /// This clears both the report memory and the kick memory. The next pass reports every
        /// visitor again and may expel them again.
        /// </summary>
        public void ResetReports()
        {
            _lastReport.Clear();
            _kicked.Clear();
        }
    }
}
