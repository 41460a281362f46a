/*
 * Checks AuditVerdict from outside. A verdict with no violations is clean and has an empty
 * signature. One with violations joins each as item and then slot in brackets, separated by "; ".
 */
using InvasionMod.Core.Domain.Auditing;
using Xunit;

namespace InvasionMod.Tests.Core.Domain
{
    public class AuditVerdictTests
    {
        [Fact]
        public void A_clean_verdict_has_an_empty_signature()
        {
            AuditVerdict verdict = new AuditVerdict("Alpha", new EquipmentViolation[0], 2);
            Assert.True(verdict.Clean);
            Assert.Equal(string.Empty, verdict.Signature);
        }

        [Fact]
        public void The_signature_lists_violations_in_slot_order()
        {
            EquipmentViolation sword = new EquipmentViolation("hand", "Iron sword", 2);
            EquipmentViolation helm = new EquipmentViolation("head", "Drake helmet", 3);
            AuditVerdict verdict = new AuditVerdict("Alpha", new[] { sword, helm }, 1);
            Assert.False(verdict.Clean);
            Assert.Equal("Iron sword (hand); Drake helmet (head)", verdict.Signature);
            // The reversed list must give a different signature, so the signature keeps the order
            // in which the violations were passed rather than sorting them.
            Assert.NotEqual(verdict.Signature, new AuditVerdict("Alpha", new[] { helm, sword }, 1).Signature);
        }
    }
}
