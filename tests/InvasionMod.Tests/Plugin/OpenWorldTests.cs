/*
 * Checks opening the hosted world to invasions from the search panel. The lobby data must be
 * published and republished when the world's tier rises, the gate must be resent to connected
 * peers on skill gains, and closing must take the data back. Opening is refused, with a reason
 * shown, for a creative world, and the panel stays closed while foreign plugins are loaded.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using InvasionMod.Composition;
using UnityEngine;
using Xunit;

namespace InvasionMod.Tests.Plugin
{
    [Collection(PluginCollection.Name)]
    public sealed class OpenWorldTests
    {
        [Fact]
        public void TheOpenButtonPublishesTheLobbyDataAgainOnEachRiseAndClosingTakesItBack()
        {
            string character = Steps.SelectCharacter("Learner");
            try
            {
                Steps.HostWorld("Opened");
                Steps.Press(KeyCode.F7);
                Steps.Click("Allow invasion");
                // The values are compared in order against the lobby keys, each read with the
                // "invasionmod_" prefix.
                Assert.Equal(new[] { "1", "0.9.8", "0", "invasiones", ModServices.Mods.Fingerprint, "0" },
                    new[] { "active", "version", "tier", "password", "mods", "creative" }.Select(k => Steps.MyLobby("invasionmod_" + k)));
                Assert.Contains("Stop allowing", Steps.Shown());

                // Learning a bronze sword raises the world's tier, and the lobby tier is
                // republished as "1".
                Player.m_localPlayer.AddKnownItem(ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData);
                Assert.Equal("1", Steps.MyLobby("invasionmod_tier"));

                // With a guest connected, one rise in skill must send exactly one more SetGate2
                // call.
                GameStandIn.PeerConnects(88L, "Guest", "invasiones");
                int gates = ZRoutedRpc.m_sent.Count(c => c.m_method == "InvasionMod_SetGate2");
                Player.m_localPlayer.GetSkills().RaiseSkill(Skills.SkillType.Swords, 1f);
                Assert.Equal(gates + 1, ZRoutedRpc.m_sent.Count(c => c.m_method == "InvasionMod_SetGate2"));

                Steps.Click("Stop allowing");
                Assert.Equal("0", Steps.MyLobby("invasionmod_active"));
            }
            finally
            {
                Steps.LeaveWorld();
                Steps.SelectCharacter(character);
            }
        }

        [Fact]
        public void ACreativeWorldIsNotOpenedAndSaysWhy()
        {
            try
            {
                Steps.HostWorld("Creative");
                // The NoBuildCost global key marks the world as creative, so opening leaves active
                // at "0", sets creative to "1" and shows why.
                ZoneSystem.instance.SetGlobalKey("NoBuildCost");
                Steps.Press(KeyCode.F7);
                Steps.Click("Allow invasion");
                Assert.Equal("0", Steps.MyLobby("invasionmod_active"));
                Assert.Equal("1", Steps.MyLobby("invasionmod_creative"));
                Assert.Contains("This world used hammer or creative mode (free building or crafting), so it cannot be opened to invasions.", Steps.Shown());
            }
            finally
            {
                Steps.LeaveWorld();
            }
        }

        [Fact]
        public void WithForeignModsThePanelStaysClosedAndSaysWhy()
        {
            // A foreign plugin is registered in Chainloader. It is removed in finally, so later
            // tests do not see it.
            Chainloader.PluginInfos["other.freebuild"] = new PluginInfo { Metadata = new BepInPlugin("other.freebuild", "FreeBuild", "1.0.0") };
            try
            {
                Steps.HostWorld("Modded");
                Steps.Press(KeyCode.F7);
                Assert.False(ModServices.SearchPanel.IsOpen);
                Assert.Equal("Center: Invasions are disabled while other mods are loaded: FreeBuild. Only InvasionMod and Jotunn are allowed.", Steps.Hud());
            }
            finally
            {
                Chainloader.PluginInfos.Remove("other.freebuild");
                Steps.LeaveWorld();
            }
        }
    }
}
