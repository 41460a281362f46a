/*
 * Checks the invasion search against lobbies created by Steps.OtherWorld. Every lobby found is
 * listed with its world name. Only a world within one rank, on the same mod version and mod set
 * and without creative mode is compatible; each other world carries a readable reason. The second
 * test covers empty results: with no other lobby the panel says none answered, and after allowing
 * invasion the host's own lobby is skipped.
 */
using System.Linq;
using InvasionMod.Composition;
using Steamworks;
using UnityEngine;
using Xunit;

namespace InvasionMod.Tests.Plugin
{
    [Collection(PluginCollection.Name)]
    public sealed class SearchTests
    {
        [Fact]
        public void TheSearchListsAnotherOpenWorldWithItsTierAndTheOthersWithTheirReason()
        {
            // Each lobby differs in one way, by tier, version, mod set or creative mode, and only
            // Asgard at tier 1 can be joined.
            CSteamID[] lobbies =
            {
                Steps.OtherWorld("Asgard", tier: 1),
                Steps.OtherWorld("Jotunheim", tier: 3),
                Steps.OtherWorld("Niflheim", version: "0.8.0"),
                Steps.OtherWorld("Muspelheim", mods: "deadbeef"),
                Steps.OtherWorld("Alfheim", creative: true),
            };
            string character = Steps.SelectCharacter("Searcher");
            try
            {
                Steps.HostWorld("Searcher");
                Steps.Press(KeyCode.F7);
                Steps.Search();

                var results = ModServices.Search.Results;
                Assert.Equal(new[] { "Asgard" }, results.Where(r => r.Compatible).Select(r => r.WorldName));
                // Asgard comes first in the results; its tier 1 is shown as Black Forest.
                Assert.Equal("Black Forest", results[0].TierText);
                Assert.Equal("Owner of Asgard", results[0].OwnerName);
                // A Meadows character against a tier 3 Mountain world is more than one rank apart,
                // so Jotunheim is refused.
                Assert.Equal("your character is Meadows and this world is Mountain: invaders must be within 1 rank of the host.",
                    results.Single(r => r.WorldName == "Jotunheim").Reason);
                Assert.StartsWith("has version 0.8.0 of the mod", results.Single(r => r.WorldName == "Niflheim").Reason);
                Assert.StartsWith("has a different set of mods", results.Single(r => r.WorldName == "Muspelheim").Reason);
                Assert.StartsWith("used hammer or creative mode", results.Single(r => r.WorldName == "Alfheim").Reason);
                Assert.Contains("Worlds found. Some cannot be joined.", Steps.Shown());
            }
            finally
            {
                foreach (CSteamID lobby in lobbies) SteamMatchmaking.LeaveLobby(lobby);
                Steps.LeaveWorld();
                Steps.SelectCharacter(character);
            }
        }

        [Fact]
        public void WithNoOtherLobbyTheSearchSaysNoLobbyAnsweredAndItsOwnWorldIsSkipped()
        {
            string character = Steps.SelectCharacter("Searcher");
            try
            {
                Steps.HostWorld("Lonely");
                Steps.Press(KeyCode.F7);
                Steps.Search();
                Assert.Contains("No lobby answered.", Steps.Shown());

                // Allowing invasion opens the host's own lobby, but the search skips it, so
                // results stay empty and the message changes.
                Steps.Click("Allow invasion");
                Steps.Search();
                Assert.Empty(ModServices.Search.Results);
                Assert.Contains("No worlds to invade right now.", Steps.Shown());
            }
            finally
            {
                Steps.LeaveWorld();
                Steps.SelectCharacter(character);
            }
        }
    }
}
