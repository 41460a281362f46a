/*
 * Checks the trip from the local player's own hosted world to another world listed as a Steam
 * lobby. Covered cases are a successful join that answers the server with the published password,
 * waiting and cancelling when the host does not answer, refusal on a network version mismatch, and
 * the game's password dialog when no password is published. Each test publishes a lobby with
 * OtherWorld and switches character. In finally it leaves that lobby, leaves the world and
 * restores the previous character.
 */
using System.Linq;
using InvasionMod.Composition;
using InvasionMod.Example;
using Steamworks;
using UnityEngine;
using Xunit;

namespace InvasionMod.Tests.Plugin
{
    [Collection(PluginCollection.Name)]
    public sealed class JoinTests
    {
        [Fact]
        public void JoiningAListedWorldShowsTheTripAndAnswersTheServerWithItsPassword()
        {
            // OtherWorld returns the lobby it published, so finally can leave it.
            CSteamID lobby = Steps.OtherWorld("Asgard");
            // SelectCharacter returns the character selected before, which finally restores.
            string character = Steps.SelectCharacter("Traveller");
            try
            {
                Steps.HostAndJoinListed("Traveller");
                Assert.Contains("Invading", Steps.Shown());
                Assert.Contains("Center: Trying to invade Asgard...", MessageHud.m_shown);

                Steps.Arrive("Asgard");
                // The last PeerInfo handshake sent to the server must end with the password taken
                // from the lobby.
                Assert.EndsWith(", secret1)", ZRpc.m_sent.Last(l => l.Contains("PeerInfo(")));
                Assert.True(ModServices.Visit.IsInvader);
            }
            finally
            {
                SteamMatchmaking.LeaveLobby(lobby);
                Steps.LeaveWorld();
                Steps.SelectCharacter(character);
            }
        }

        [Fact]
        public void TheTripBlocksThePanelAndEscapeCancelsItWhileTheHostIsNotAnswering()
        {
            CSteamID lobby = Steps.OtherWorld("Vanaheim");
            string character = Steps.SelectCharacter("Traveller");
            try
            {
                // The callback leaves the lobby, so the host never answers and the trip stays
                // pending with its countdown.
                Steps.HostAndJoinListed("Waiter", () => SteamMatchmaking.LeaveLobby(lobby));
                Start.Frames(1);
                Assert.Contains("Waiting for the host to open the world... (10s)", Steps.Shown());
                // While the trip is pending, the search key is refused and the panel stays closed.
                Steps.Press(KeyCode.F7);
                Assert.Equal("Center: A trip to another world is already under way.", Steps.Hud());
                Assert.False(ModServices.SearchPanel.IsOpen);

                // Escape cancels the trip, and the player is still hosting the home world
                // afterwards.
                Steps.Press(KeyCode.Escape);
                Assert.False(ModServices.Travel.Pending);
                Assert.Equal("Center: Trip cancelled.", Steps.Hud());
                Assert.NotNull(ZNet.GetWorldIfIsHost());
            }
            finally
            {
                Steps.LeaveWorld();
                Steps.SelectCharacter(character);
            }
        }

        [Fact]
        public void AnotherNetworkVersionIsRefusedBeforeLeavingHome()
        {
            // A host one network version lower must be refused before the player leaves home, so
            // the home world is still hosted.
            CSteamID lobby = Steps.OtherWorld("Helheim", network: global::Version.m_networkVersion - 1);
            string character = Steps.SelectCharacter("Traveller");
            try
            {
                Steps.HostAndJoinListed("Stayer");
                Start.Frames(1);
                Assert.StartsWith("Center: Could not join Helheim. Cannot join: the host has an older version of the game.", Steps.Hud());
                Assert.Contains("Could not join", Steps.Shown());
                Assert.NotNull(ZNet.GetWorldIfIsHost());
            }
            finally
            {
                SteamMatchmaking.LeaveLobby(lobby);
                Steps.LeaveWorld();
                Steps.SelectCharacter(character);
            }
        }

        [Fact]
        public void WithoutAPublishedPasswordTheGameAsksForItAndARefusalSaysWhy()
        {
            // With an empty published password, the mod has none to send and the game's own
            // password dialog must appear.
            CSteamID lobby = Steps.OtherWorld("Svartalfheim", password: string.Empty);
            string character = Steps.SelectCharacter("Traveller");
            try
            {
                Steps.HostAndJoinListed("Asker");
                Steps.WaitUntil(() => ZNet.instance != null && !ZNet.instance.IsServer());
                // The server answers the handshake with a password requirement.
                GameStandIn.ServerAnswersHandshake(true);
                Start.Frames(1);
                Assert.True(ZNet.IsPasswordDialogShowing());

                // The server then drops the connection with ErrorPassword, and the game's password
                // error text is shown.
                GameStandIn.ServerDrops(ZNet.ConnectionStatus.ErrorPassword);
                Start.Frames(1);
                Assert.Equal("$error_password", FejdStartup.instance.m_connectionFailedError.text);
                // The trip is only cleared after its wait runs out, hence the 40-second limit, and
                // then the cancellation reason is shown.
                Steps.WaitUntil(() => !ModServices.Travel.Pending, 40f);
                Start.Frames(1);
                Assert.Contains("The loading did not finish. The trip was cancelled.", Steps.Shown());
            }
            finally
            {
                SteamMatchmaking.LeaveLobby(lobby);
                Steps.LeaveWorld();
                Steps.SelectCharacter(character);
            }
        }
    }
}
