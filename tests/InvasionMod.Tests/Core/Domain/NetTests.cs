/*
 * Checks two network rules. GateAuthority decides from the host flag and two peer ids whether a
 * gate message is believed. VisitorVerification checks a visitor's report of version, mod
 * fingerprint and two tier numbers against the local values, and applies the tier checks only when
 * its last flag is set.
 */
using InvasionMod.Core.Domain.Mods;
using InvasionMod.Core.Domain.Net;
using Xunit;

namespace InvasionMod.Tests.Core.Domain
{
    public class GateAuthorityTests
    {
        [Fact]
        public void Only_the_server_peer_is_believed_and_the_host_believes_nobody()
        {
            // When not the host, a message is accepted only if the sender id equals the server id.
            // As host, the verdict is LocalIsHost even when the ids match.
            Assert.Equal(GateAuthorityVerdict.Accepted, GateAuthority.Decide(false, 7, 7));
            Assert.Equal(GateAuthorityVerdict.NotFromServer, GateAuthority.Decide(false, 8, 7));
            Assert.Equal(GateAuthorityVerdict.LocalIsHost, GateAuthority.Decide(true, 7, 7));
        }

        [Fact]
        public void NotFromServer_is_the_rejection_of_a_foreign_sender()
        {
            Assert.Equal(GateAuthorityVerdict.NotFromServer, GateAuthority.Decide(false, 8, 7));
            Assert.NotEqual(GateAuthorityVerdict.NotFromServer, GateAuthority.Decide(false, 7, 7));
        }
    }

    public class VisitorVerificationTests
    {
        private static readonly string Clean = ModSetPolicy.CleanFingerprint;

        /// <summary>
        /// A null fingerprint becomes Clean, so the default report matches the local values passed
        /// to Check below.
        /// </summary>
        private static VisitorReport Report(string version = "0.9.8", string fingerprint = null, int applied = 2, int highest = 2)
        {
            return new VisitorReport(version, fingerprint ?? Clean, applied, highest);
        }

        [Fact]
        public void A_matching_report_passes()
        {
            // As with lobbies, 0.9.1 against 0.9.8 passes, so only major and minor are compared.
            Assert.Null(VisitorVerification.Check(Report(version: "0.9.1"), "0.9.8", Clean, 2, true));
        }

        [Fact]
        public void Version_mods_and_missing_report_fail_for_everyone()
        {
            // These fail with the last flag false, so version, mods and a missing report are
            // checked even where the tier checks are skipped.
            Assert.NotNull(VisitorVerification.Check(Report(version: "0.8.0"), "0.9.8", Clean, 2, false));
            Assert.NotNull(VisitorVerification.Check(Report(fingerprint: "deadbeef"), "0.9.8", Clean, 2, false));
            Assert.NotNull(VisitorVerification.Check(null, "0.9.8", Clean, 2, false));
        }

        [Fact]
        public void An_invader_fails_with_a_loose_cap_or_an_item_above_it()
        {
            // Against a world tier of 2, an applied tier of 3 fails, and so does a highest item of
            // 3. Explain gives the same text as Check.
            Assert.Contains("Mountain", VisitorVerification.Check(Report(applied: 3, highest: 0), "0.9.8", Clean, 2, true));
            Assert.Contains("Mountain", VisitorVerification.Explain(Report(applied: 2, highest: 3), "0.9.8", Clean, 2, true));
            // This call leaves out the last flag and still fails on tiers, so the flag defaults to
            // applying the tier checks.
            Assert.NotNull(VisitorVerification.Check(Report(applied: 3, highest: 0), "0.9.8", Clean, 2));
        }

        [Fact]
        public void A_friend_of_the_host_skips_the_tier_checks()
        {
            // With the last flag false, tiers of 7 against 2 still pass.
            Assert.Null(VisitorVerification.Check(Report(applied: 7, highest: 7), "0.9.8", Clean, 2, false));
        }
    }
}
