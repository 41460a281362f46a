/*
 * Checks which loaded plugins count as foreign and how a mod set is fingerprinted. The loaded map
 * goes from plugin guid to display name. FindForeign and ThirdPartyGuids compare it with
 * BuildAllowed. ComputeFingerprint must agree with ModFingerprint, and BlockReason is built from
 * the foreign names.
 */
using System.Collections.Generic;
using InvasionMod.Core.Domain.Mods;
using Xunit;

namespace InvasionMod.Tests.Core.Domain
{
    public class ModSetPolicyTests
    {
        /// <summary>
        /// Jotunn's guid is in upper case here, so its match against the allowed set must not
        /// depend on case.
        /// </summary>
        private static readonly Dictionary<string, string> Loaded = new Dictionary<string, string>
        {
            { "com.null.invasionmod", "InvasionMod" },
            { "COM.JOTUNN.JOTUNN", "Jotunn" },
            { "zeta.guid", "Zeta" },
            { "alpha.guid", null },
        };

        [Fact]
        public void Foreign_plugins_are_those_outside_the_allowed_set_sorted_by_name()
        {
            List<KeyValuePair<string, string>> foreign = ModSetPolicy.FindForeign(Loaded, ModSetPolicy.BuildAllowed());
            // A plugin with a null name is reported by its guid. "alpha.guid" comes before "Zeta",
            // so the sort ignores case, because an ordinal sort would put "Z" first.
            Assert.Equal(new[] { "alpha.guid", "Zeta" }, foreign.ConvertAll(p => p.Value));
            Assert.Equal(2, ModSetPolicy.ThirdPartyGuids(Loaded, ModSetPolicy.BuildAllowed()).Count);
        }

        [Fact]
        public void The_fingerprint_ignores_order_and_matches_ModFingerprint()
        {
            string one = ModSetPolicy.ComputeFingerprint(new[] { "b", "a" });
            Assert.Equal(one, ModSetPolicy.ComputeFingerprint(new[] { "a", "b" }));
            Assert.Equal(ModFingerprint.Compute(new[] { "a", "b" }), one);
            Assert.NotEqual(ModSetPolicy.CleanFingerprint, one);
            // An empty set gives CleanFingerprint, which differs from the fingerprint of any
            // non-empty set.
            Assert.Equal(ModSetPolicy.CleanFingerprint, ModSetPolicy.ComputeFingerprint(new string[0]));
        }

        [Fact]
        public void Only_foreign_mods_block()
        {
            Assert.Null(ModSetPolicy.BlockReason(new string[0]));
            Assert.Contains("Zeta", ModSetPolicy.BlockReason(new[] { "Zeta" }));
        }
    }
}
