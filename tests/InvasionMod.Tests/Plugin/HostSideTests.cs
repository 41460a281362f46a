/*
 * Checks the host's side of a visit: welcoming an invader who reports in time, expelling and then
 * kicking a visitor who never reports, and expelling visitors whose report shows other mods or
 * cannot be read. Peers are joined and driven through the Steps helpers. Outcomes are read from
 * the routed-RPC log, the low-level ZRpc log and the HUD log, all sliced from counts taken at the
 * start.
 */
using InvasionMod.Composition;
using InvasionMod.Infrastructure.Net;
using UnityEngine;
using Xunit;

namespace InvasionMod.Tests.Plugin
{
    /// <summary>Job 9: the host's side of a visit.</summary>
    [Collection(PluginCollection.Name)]
    public sealed class HostSideTests
    {
        /// <summary>
        /// Fixed uids for the joining peers. They appear in the expected call targets as "to
        /// &lt;uid&gt;".
        /// </summary>
        private const long Ulf = 5001L, Bjorn = 5002L, Eirik = 5003L;

        [Fact]
        public void AnInvaderWhoReportsInTimeIsWelcomedAndTheInvasionHoldsPvpAndTheHostsPositionOn()
        {
            int sent = ZRoutedRpc.m_sent.Count, hud = MessageHud.m_shown.Count;
            try
            {
                Steps.HostWorld();
                Steps.OpenWorld();
                Steps.PeerJoins(Ulf, "Ulf");
                // Ulf invades at rank 1 and reports. The 30-second wait is past the point where a
                // silent visitor gets expelled in the next test, so Ulf still being connected
                // shows that reporting in time is enough.
                Steps.PeerInvades(Ulf, 1);
                Steps.PeerReports(Ulf, 0, 0);
                Steps.Wait(30f);
                // Trying to toggle PvP during the invasion must leave it on and explain why,
                // without any SetPvp call.
                EngineLoop.Press(ModServices.Settings.PvpKey);
                Steps.Wait(1f);

                var calls = Steps.SentSince(sent);
                Assert.Contains(calls, c => c.StartsWith("to " + Ulf + ": InvasionMod_SpawnAnchor("));
                Assert.Contains("to everybody: InvasionMod_InvasionState(True)", calls);
                Assert.DoesNotContain(calls, c => c.Contains("Expelled") || c.Contains("SetPvp"));
                Assert.NotNull(ZNet.instance.GetPeer(Ulf));
                Assert.True(Player.m_localPlayer.IsPVPEnabled());
                Assert.True(ZNet.instance.IsReferencePositionPublic());
                Assert.Contains("Center: You are being invaded: Ulf entered your world. PvP enabled.", Steps.HudSince(hud));
                Assert.Contains("Center: PvP is forced by the invasion and cannot be turned off.", Steps.HudSince(hud));
            }
            finally
            {
                Steps.EndVisit();
            }
        }

        [Fact]
        public void AVisitorWhoNeverReportsCannotHurtTheHostAndIsExpelledThenKicked()
        {
            // ZRpc.m_sent records peer-level calls such as the kick error, separately from routed
            // calls.
            int sent = ZRoutedRpc.m_sent.Count, kicks = ZRpc.m_sent.Count;
            try
            {
                Steps.HostWorld();
                // Ulf joins but never invades or reports.
                Player ulf = Steps.PeerJoins(Ulf, "Ulf");
                float health = Player.m_localPlayer.m_health;
                // Until the cap is confirmed, the visitor's hit must leave the host's health
                // unchanged.
                GameStandIn.Hit(Player.m_localPlayer, ulf, 10f);
                Assert.Equal(health, Player.m_localPlayer.m_health);

                // After 23 seconds the visitor is told he is expelled but is still connected. Only
                // after 16 more seconds is the kick sent and the peer removed.
                Steps.Wait(23f);
                Assert.Contains(Steps.SentSince(sent), c => c.StartsWith("to " + Ulf + ": InvasionMod_Expelled(your mod did not confirm the cap"));
                Assert.NotNull(ZNet.instance.GetPeer(Ulf));
                Steps.Wait(16f);
                Assert.Contains("to peer " + Ulf + ": Error(ErrorKicked)", ZRpc.m_sent.GetRange(kicks, ZRpc.m_sent.Count - kicks));
                Assert.Null(ZNet.instance.GetPeer(Ulf));
            }
            finally
            {
                Steps.EndVisit();
            }
        }

        [Fact]
        public void AVisitorWithOtherModsOrAnUnreadableReportIsExpelledAndAnInvadersGearAboveTheTierIsReported()
        {
            int sent = ZRoutedRpc.m_sent.Count, hud = MessageHud.m_shown.Count;
            try
            {
                Steps.HostWorld();
                Steps.OpenWorld();
                Steps.PeerJoins(Ulf, "Ulf");
                // A mods fingerprint that differs from the host's makes the report fail with the
                // "other mods" reason.
                Steps.PeerReports(Ulf, 0, 0, mods: "deadbeef");
                Steps.PeerJoins(Eirik, "Eirik");
                // An empty package is an unreadable report and is treated as no cap confirmation.
                ZRoutedRpc.instance.Deliver(Eirik, InvasionModNet.RpcVisitorReport, new ZPackage());
                Player bjorn = Steps.PeerJoins(Bjorn, "Bjorn");
                Steps.PeerInvades(Bjorn, 0);
                Steps.PeerReports(Bjorn, 0, 0);
                // Bjorn invades at rank 0 and equips an iron sword, which is above that cap. The
                // host gets a HUD notice naming the gear and its slot, but Bjorn is not expelled.
                bjorn.EquipItem(bjorn.GetInventory().AddItem("SwordIron", 1, 1, 0, 0L, string.Empty, false, true));
                Steps.Wait(10f);

                Assert.Contains(Steps.SentSince(sent), c => c.StartsWith("to " + Ulf + ": InvasionMod_Expelled(you have other mods loaded"));
                Assert.Contains("to " + Eirik + ": InvasionMod_Expelled(your mod did not send the cap confirmation to the host)", Steps.SentSince(sent));
                Assert.DoesNotContain(Steps.SentSince(sent), c => c.StartsWith("to " + Bjorn + ": InvasionMod_Expelled"));
                Assert.Contains("Center: 'Bjorn' has gear above the cap (Meadows): $item_sword_iron (right hand)", Steps.HudSince(hud));
            }
            finally
            {
                Steps.EndVisit();
            }
        }
    }
}
