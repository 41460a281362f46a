/*
 * Exercises the random invasion button. It starts a lobby search and shows a running status with a
 * timer and a stop button. If the search finishes with no compatible world, the service keeps
 * waiting until one appears, then travels there as invader. The second test covers the ways a
 * search ends: pressing stop, a peer joining the hosted world, and a start refused while that peer
 * remains. Lobbies and the selected character are restored in finally.
 */
using InvasionMod.Composition;
using InvasionMod.Example;
using Steamworks;
using UnityEngine;
using Xunit;

namespace InvasionMod.Tests.Plugin
{
    [Collection(PluginCollection.Name)]
    public sealed class RandomInvasionTests
    {
        [Fact]
        public void TheInvadeButtonSearchesShowsItsStatusAndJoinsACompatibleWorld()
        {
            // This lobby runs mod version 0.8.0, so the first search finishes with no target and
            // the service is left waiting.
            CSteamID lobby = Steps.OtherWorld("Asgard", version: "0.8.0");
            // Starts as default so that finally can leave it even if the test fails before the
            // compatible lobby exists.
            CSteamID open = default;
            string character = Steps.SelectCharacter("Raider");
            try
            {
                Steps.HostWorld("Raider");
                Steps.Press(KeyCode.F7);
                Steps.Click("Invade random world");
                Assert.Contains("Attempting to invade.\n0:00", Steps.Shown());
                Assert.Contains("Stop searching", Steps.Shown());

                Steps.WaitUntil(() => ModServices.Search.Finished);
                Assert.True(ModServices.RandomInvasion.Waiting);
                // Travel becomes pending, within 20 seconds, only after this compatible lobby
                // appears.
                open = Steps.OtherWorld("Vanaheim");
                Steps.WaitUntil(() => ModServices.Travel.Pending, 20f);
                Assert.Equal("Center: Trying to invade Vanaheim...", Steps.Hud());

                Steps.Arrive("Vanaheim");
                Assert.True(ModServices.Visit.IsInvader);
            }
            finally
            {
                SteamMatchmaking.LeaveLobby(lobby);
                SteamMatchmaking.LeaveLobby(open);
                Steps.LeaveWorld();
                Steps.SelectCharacter(character);
            }
        }

        [Fact]
        public void ABlockStopsTheSearchOrRefusesItsStartAndPressingAgainStopsIt()
        {
            string character = Steps.SelectCharacter("Raider");
            try
            {
                Steps.HostWorld("Busy");
                Steps.Press(KeyCode.F7);
                Steps.Click("Invade random world");
                // Pressing the button again while searching stops the search and clears the status
                // text.
                Steps.Click("Stop searching");
                Assert.False(ModServices.RandomInvasion.Waiting);
                Assert.DoesNotContain("Attempting to invade.\n0:00", Steps.Shown());

                Steps.Click("Invade random world");
                // A peer joining with the default world password stops the running search, and the
                // reason is shown on the HUD.
                GameStandIn.PeerConnects(99L, "Guest", "invasiones");
                Start.Frames(1);
                Assert.Equal("Center: Invasion search stopped: Other players are in your world: leaving it would close it for them.", Steps.Hud());
                Assert.False(ModServices.RandomInvasion.Waiting);

                // With the peer still connected, a fresh start is refused and the panel shows the
                // same reason.
                Steps.Click("Invade random world");
                Assert.False(ModServices.RandomInvasion.Waiting);
                Assert.Contains("Other players are in your world: leaving it would close it for them.", Steps.Shown());
            }
            finally
            {
                Steps.LeaveWorld();
                Steps.SelectCharacter(character);
            }
        }
    }
}
