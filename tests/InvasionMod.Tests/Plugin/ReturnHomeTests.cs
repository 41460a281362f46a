/*
 * Follows the invader's way home. The host's death message marks a victory, after which the
 * invader takes no harm from the host, can't attack him and can't open his grave. After a delay
 * the client returns to its own world, where an object named invasionmod_premio is placed and the
 * carried items and a trophy reward come back. The second test checks that a link flagged bad long
 * enough drops the visitor to the main menu with the host-lost message. Steps.EndVisit always
 * tears the visit down.
 */
using System.Linq;
using InvasionMod.Composition;
using InvasionMod.Core.Application.UseCases;
using InvasionMod.Infrastructure.Net;
using UnityEngine;
using Xunit;

namespace InvasionMod.Tests.Plugin
{
    /// <summary>Job 11: the way home.</summary>
    [Collection(PluginCollection.Name)]
    public sealed class ReturnHomeTests
    {
        [Fact]
        public void TheHostsSlayerIsProtectedLeavesBehindTheCurtainAndFindsHisIdolAndStashAtHome()
        {
            // The HUD count is taken first so that only messages shown during this visit are
            // checked.
            int hud = MessageHud.m_shown.Count;
            try
            {
                Steps.ArriveAsInvader(1, () =>
                {
                    // 31 stone axes plus the sword fill the inventory, so on return one item can't
                    // fit and the full-inventory message must appear.
                    for (int i = 0; i < 31; i++) Steps.Give("AxeStone");
                    Steps.Give("SwordIron", equip: true);
                    // The tag starts at 1, and the test expects 2 once the host has died.
                    ModServices.InvaderTag.Write(1);
                });
                Player invader = Player.m_localPlayer;
                Player host = GameStandIn.SpawnRemotePlayer(Steps.HostUid, Steps.HostName, invader.transform.position);
                var grave = new GameObject("grave");
                grave.AddComponent<Container>().GetInventory().AddItem("Coins", 5, 1, 0, 0L, string.Empty, false, true);
                grave.AddComponent<TombStone>().Setup(Steps.HostName, Steps.HostUid);

                Steps.HostSends(InvasionModNet.RpcHostDied, Steps.HostName, ZNet.GetUID());
                Steps.Wait(1f);
                Assert.True(Steps.Showing("Victory"));
                Assert.Equal(2, ModServices.InvaderTag.Read());
                // A 10-point hit leaves health at its maximum, so the winner is shielded from the
                // host.
                GameStandIn.Hit(invader, host, 10f);
                Assert.Equal(invader.m_maxHealth, invader.m_health);
                Assert.False(invader.StartAttack(host, false));
                Assert.False(grave.GetComponent<TombStone>().Interact(invader, false, false));
                // Together with the earlier 1 s wait, 7.5 s pass before the returning subtitle
                // must show.
                Steps.Wait(6.5f);
                Assert.True(Steps.Showing(ReturnHome.ReturningSubtitle));

                Steps.WaitUntil(() => ZNet.GetWorldIfIsHost() != null && Player.m_localPlayer != null);
                Assert.Equal("Midgard", ZNet.GetWorldIfIsHost().m_name);
                Assert.Contains(EngineLoop.Objects, o => o.name == "invasionmod_premio");
                // Returned items are gathered from both the inventory, with the stone axes left
                // out, and the single grave at home.
                var back = Player.m_localPlayer.GetInventory().GetAllItems().Select(i => i.m_shared.m_name).Except(new[] { "$item_axe_stone" })
                    .Concat(TombStone.m_graves.Single().GetComponent<Container>().GetInventory().GetAllItems().Select(i => i.m_shared.m_name));
                Assert.Contains("$item_sword_iron", back);
                // The reward is one of two trophies, so either name is accepted.
                Assert.Contains(back, name => name == "$item_trophy_greydwarfbrute" || name == "$item_trophy_frosttroll");
                Assert.Contains(Steps.HudSince(hud), m => m.StartsWith("Center: 1 item(s) from your last invasion are back in your inventory. Your inventory is full: 1 item(s), maybe your reward ("));
                // Nothing is left in the stash once the items are back.
                Assert.Empty(ModServices.Stash.Load());
            }
            finally
            {
                Steps.EndVisit();
            }
        }

        [Fact]
        public void AVisitorWhoseLinkToTheHostStaysBadLeavesForTheMenuThatSaysWhy()
        {
            try
            {
                Steps.ArriveAsInvader(1);
                // With the link flagged bad, the client is still connected after 5 s and gone by 8
                // s, so the drop falls between the two.
                ZNet.instance.m_badConnection = true;
                Steps.Wait(5f);
                Assert.NotNull(ZNet.instance);
                Steps.Wait(3f);

                Assert.Null(ZNet.instance);
                Assert.True(FejdStartup.instance.m_connectionFailedPanel.activeSelf);
                Assert.Equal(DetectHostLost.MenuMessage, FejdStartup.instance.m_connectionFailedError.text);
            }
            finally
            {
                Steps.EndVisit();
            }
        }
    }
}
