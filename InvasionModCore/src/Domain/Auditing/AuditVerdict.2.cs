using System.Collections.Generic;
using System.Linq;

namespace InvasionMod.Core.Domain.Auditing
{
    /// <summary>
    /// Un item del personaje que supera el tope del mundo.
    /// </summary>
    public readonly struct EquipmentViolation
    {
        public EquipmentViolation(string slot, string itemName, int itemTier)
        {
            Slot = slot;
            ItemName = itemName;
            ItemTier = itemTier;
        }

        /// <summary>Donde lleva el item el personaje.</summary>
        public string Slot { get; }

        /// <summary>Nombre del item.</summary>
        public string ItemName { get; }

        /// <summary>Tier efectivo del item, contando su calidad.</summary>
        public int ItemTier { get; }

        /// <summary>"Bow (hand)": nombre del item y su posicion.</summary>
        public override string ToString() => $"{ItemName} ({Slot})";
    }

    /// <summary>
    /// Resultado de revisar a un invasor contra el tier del host. Clean
    /// significa que no queda nada por encima del tope.
    /// </summary>
    public sealed class AuditVerdict
    {
        public AuditVerdict(string playerName, IReadOnlyList<EquipmentViolation> violations, int worldTier)
        {
            PlayerName = playerName;
            Violations = violations;
            WorldTier = worldTier;
        }

        public string PlayerName { get; }
        public IReadOnlyList<EquipmentViolation> Violations { get; }
        public int WorldTier { get; }

        /// <summary>
        /// Violations must not be null; Clean and Signature both read its Count.
        /// </summary>
        public bool Clean => Violations.Count == 0;

        /// <summary>"Bow (hand); Sword (inventory)": las infracciones unidas
        /// con "; ".</summary>
        public string Signature
        {
            get
            {
                if (Violations.Count == 0) return string.Empty;
                // Violations appear in list order, so the same findings in the same order give the
                // same signature.
                return string.Join("; ", Violations.Select(v => v.ToString()));
            }
        }
    }
}
