/*
 * Drives the pact flow end to end through the Steps UI helpers. Using the stones opens a menu
 * whose Swear and Confirm buttons store the pact in the local player's custom data. A routed death
 * message later credits that pact's tokens. Each test hosts its own named world and always clears
 * the pact and leaves the world in finally, so the next test in the shared plugin collection
 * starts with no pact.
 */
using System.Linq;
using InvasionMod.Core.Domain.Covenants;
using InvasionMod.Example;
using UnityEngine.UI;
using Xunit;

namespace InvasionMod.Tests.Plugin
{
    /// <summary>
    /// The shared collection keeps these tests from running alongside the other plugin tests, since
    /// they all drive one game state.
    /// </summary>
    [Collection(PluginCollection.Name)]
    public sealed class PactTests
    {
        [Fact]
        public void AtTheStonesABlueHostSwearsThenEarnsATokenForAnInvaderHeSlays()
        {
            try
            {
                Steps.HostWorld("Pacts");
                Steps.UseStones();
                Assert.Contains("[E] Swear a pact", Steps.Shown());
                // Index 1 picks the second Swear button, and the test then expects the stored pact
                // value "2" for Blue.
                Steps.Click("Swear", 1);
                Assert.Contains("Swear the Blue pact?", Steps.Shown());
                Steps.Click("Confirm");
                Assert.Equal("2", Player.m_localPlayer.m_customData["InvasionMod_Pact"]);
                Assert.Equal("Center: You swore the Blue pact.", MessageHud.m_shown.Last());

                // Pressing the configured search key opens the panel, which must show the sworn
                // pact before invasion is allowed.
                UnityEngine.EngineLoop.Press(Composition.ModServices.Settings.SearchKey);
                Start.Frames(1);
                Assert.Contains("Pact: Blue", Steps.Shown());
                Steps.Click("Allow invasion");
                Steps.InvaderArrives(501, "Ragnar", new CovenantBadge(Covenant.Red, 1));
                Assert.Contains(MessageHud.m_shown, m => m.Contains("Ragnar, Raider entered your world"));

                // A death message from peer 501 naming the local UID as slayer credits one token,
                // stored under the key suffixed with the pact value 2.
                ZRoutedRpc.instance.Deliver(501, "InvasionMod_PlayerDied2", "Ragnar", ZNet.GetUID());
                Assert.Equal("1", Player.m_localPlayer.m_customData["InvasionMod_PactTokens_2"]);
                Assert.Contains("Shield Oath", MessageHud.m_shown.Last());
            }
            finally { Steps.ForgetPact(); Steps.LeaveWorld(); }
        }

        [Fact]
        public void RenouncingStartsTheWaitThatBarsAnotherPactAndAwayFromTheStonesNothingOpens()
        {
            try
            {
                Steps.HostWorld("Pacts2");
                Steps.UseStones();
                Steps.Click("Swear", 0);
                Steps.Click("Confirm");
                Steps.UseStones();
                Steps.Click("Renounce pact");
                Steps.Click("Confirm");
                Assert.Equal("Center: You renounced your pact.", MessageHud.m_shown.Last());
                Assert.Equal("0", Player.m_localPlayer.m_customData["InvasionMod_Pact"]);

                Steps.UseStones();
                // After renouncing, the stones show the remaining wait instead of the choice of
                // pacts.
                Assert.Contains(Steps.Shown(), t => t == "You can change your pact again in 24 h.");
                // No active, interactable Swear button may exist while the wait runs.
                Assert.DoesNotContain(UnityEngine.EngineLoop.Objects, o => o.activeInHierarchy && o.GetComponent<Button>() is Button b
                    && b.interactable && o.GetComponentInChildren<Text>().text == "Swear");

                Steps.UseStones();
                // The player moves 40 units along x, so pressing E must not open the stones menu
                // out of range.
                Player.m_localPlayer.transform.position += new UnityEngine.Vector3(40f, 0f, 0f);
                UnityEngine.EngineLoop.Press(UnityEngine.KeyCode.E);
                Start.Frames(1);
                Assert.DoesNotContain("Swear a pact", Steps.Shown());
            }
            finally { Steps.ForgetPact(); Steps.LeaveWorld(); }
        }
    }
}
