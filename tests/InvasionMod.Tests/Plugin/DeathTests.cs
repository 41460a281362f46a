/*
 * Checks how deaths are handled during invasions from both sides. On the host side, peers join,
 * two of them invade, and all three report in; death RPCs are then delivered as if sent by those
 * peers, and finally the host is killed. On the invader side, the local invader is slain by the
 * host and must be sent home with only the gear he wears. Each test reads the logs only from the
 * counts taken at its start and ends its visit in finally.
 */
using System.Linq;
using InvasionMod.Composition;
using InvasionMod.Infrastructure.Net;
using Xunit;

namespace InvasionMod.Tests.Plugin
{
    /// <summary>Job 10: deaths during an invasion.</summary>
    [Collection(PluginCollection.Name)]
    public sealed class DeathTests
    {
        /// <summary>
        /// These uids are used both as peer ids and as the killer or sender ids in the delivered
        /// RPCs.
        /// </summary>
        private const long Ulf = 5001L, Bjorn = 5002L, Eirik = 5003L;

        [Fact]
        public void DeathsAreAnnouncedAKillIsRewardedAndTheHostsDeathEndsTheInvasion()
        {
            int sent = ZRoutedRpc.m_sent.Count, hud = MessageHud.m_shown.Count;
            try
            {
                Steps.HostWorld();
                Steps.OpenWorld();
                Player ulf = Steps.PeerJoins(Ulf, "Ulf");
                Steps.PeerJoins(Bjorn, "Bjorn");
                Steps.PeerJoins(Eirik, "Eirik");
                // Ulf and Bjorn both invade and report. Eirik only reports, so he is a visitor
                // rather than an invader.
                foreach (long invader in new[] { Ulf, Bjorn })
                {
                    Steps.PeerInvades(invader, 0);
                    Steps.PeerReports(invader, 0, 0);
                }
                Steps.PeerReports(Eirik, 0, 0);
                Steps.Wait(1f);

                // The last argument is the killer's uid. A value of 0 means no killer, so Eirik's
                // death is only announced.
                ZRoutedRpc.instance.Deliver(Eirik, InvasionModNet.RpcPlayerDied, "Eirik", 0L);
                // Bjorn is killed by the host's own uid. That earns a reward, which must arrive as
                // a single item stack of 50.
                ZRoutedRpc.instance.Deliver(Bjorn, InvasionModNet.RpcPlayerDied, "Bjorn", ZNet.GetUID());
                Steps.Wait(3f);
                Assert.Contains("Center: Eirik has died.", Steps.HudSince(hud));
                Assert.Contains(Steps.HudSince(hud), m => m.StartsWith("Center: You killed Bjorn. Reward: "));
                ItemDrop.ItemData reward = Assert.Single(Player.m_localPlayer.GetInventory().GetAllItems());
                Assert.Equal(50, reward.m_stack);

                // The host is killed by Ulf. HostDied must be broadcast with Ulf as killer, and
                // InvasionState(False) must be the very last call sent, ending the invasion.
                GameStandIn.Hit(Player.m_localPlayer, ulf, 500f);
                Steps.Wait(0.5f);
                var calls = Steps.SentSince(sent);
                Assert.Contains("to everybody: InvasionMod_HostDied(" + Player.m_localPlayer.GetPlayerName() + ", " + Ulf + ")", calls);
                Assert.Equal("to everybody: InvasionMod_InvasionState(False)", calls.Last());
                Assert.True(Steps.Showing("Ulf killed you"));
                Assert.False(ModServices.StatusProvider.InvasionActive);
            }
            finally
            {
                Steps.EndVisit();
            }
        }

        [Fact]
        public void AnInvaderSlainIsAnnouncedAndSentHomeKeepingWhatHeWearsAndLosesHisStreak()
        {
            int sent = ZRoutedRpc.m_sent.Count;
            try
            {
                Steps.ArriveAsInvader(1, () =>
                {
                    Steps.Give("SwordBronze", equip: true);
                    Steps.Give("Wood");
                    // A streak of 2 is written before leaving, so that the death can be seen
                    // resetting it to 0.
                    ModServices.InvaderTag.Write(2);
                });
                string me = Player.m_localPlayer.GetPlayerName();
                // The host's player is spawned at the invader's position so the hit comes from the
                // host's uid.
                Player host = GameStandIn.SpawnRemotePlayer(Steps.HostUid, Steps.HostName, Player.m_localPlayer.transform.position);
                GameStandIn.Hit(Player.m_localPlayer, host, 500f);

                Assert.Contains("to everybody: InvasionMod_PlayerDied2(" + me + ", " + Steps.HostUid + ")", Steps.SentSince(sent));
                // Only the unequipped wood goes into the single tombstone. The equipped bronze
                // sword travels home.
                Assert.Equal("$item_wood", TombStone.m_graves.Single().GetComponent<Container>().GetInventory().GetAllItems().Single().m_shared.m_name);
                Assert.Equal(0, ModServices.InvaderTag.Read());
                // Going home takes frames, so the test waits until the local player hosts a world
                // again and has a player.
                Steps.WaitUntil(() => ZNet.GetWorldIfIsHost() != null && Player.m_localPlayer != null);
                Assert.Equal("Midgard", ZNet.GetWorldIfIsHost().m_name);
                ItemDrop.ItemData sword = Player.m_localPlayer.GetInventory().GetAllItems().Single();
                Assert.Equal("$item_sword_bronze", sword.m_shared.m_name);
                Assert.True(sword.m_equipped);
            }
            finally
            {
                Steps.EndVisit();
            }
        }
    }
}
