// One camera's judgement, carried unchanged from the game's data types to the application rule that acts on it.

using System.Collections.Generic;

namespace InvasionMod.Core.Domain.Auditing
{
    public readonly struct EquipmentViolation
    {
        public EquipmentViolation(string slot, string itemName, int itemTier)
        {
            Slot = slot;
            ItemName = itemName;
            ItemTier = itemTier;
        }

        public string Slot { get; }

        public string ItemName { get; }

        public int ItemTier { get; }

        public override string ToString()
        {
            return ItemName + " (" + Slot + ")";
        }
    }

    /// <summary>
    /// Violations must not be null: Clean and Signature both read its Count.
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
        /// Clean means no slot exceeded the world tier. An item at exactly the world tier is not a
        /// violation.
        /// </summary>
        public bool Clean => Violations.Count == 0;

        /// <summary>
        /// What described this verdict last: the rule reports once, when the verdict changes.
        /// </summary>
        public string Signature
        {
            get
            {
                if (Violations.Count == 0)
                {
                    return string.Empty;
                }

                // The signature keeps slot order. The same items read in a different order count
                // as a change and report again.
                string[] parts = new string[Violations.Count];
                for (int i = 0; i < Violations.Count; i++)
                {
                    parts[i] = Violations[i].ToString();
                }

                return string.Join("; ", parts);
            }
        }
    }
}
