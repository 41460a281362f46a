/*
 * Checks the visual and sound effects of an invasion on the host: name and health colours from
 * covenant badges, the invader's aura and arrival effects, sky, fog and music, and the defeat
 * banner and ashes. It also checks that turning the invaded-world setting off removes the sky
 * effect and releases the music. The frame counts give the effects time to start and to fade.
 */
using System.Linq;
using InvasionMod.Core.Domain.Covenants;
using InvasionMod.Example;
using UnityEngine;
using Xunit;

namespace InvasionMod.Tests.Plugin
{
    [Collection(PluginCollection.Name)]
    public sealed class LooksTests
    {
        [Fact]
        public void AnInvasionPaintsTheInvaderLightsTheSkyPlaysItsSoundsAndEndsWithABannerAndAshes()
        {
            try
            {
                Steps.HostWorld("Looks");
                Steps.OpenWorld();
                // Sigrid connects with the world password and is spawned as a defender whose badge
                // is Blue rank 1.
                GameStandIn.PeerConnects(701, "Sigrid", Composition.ModServices.Settings.WorldPassword);
                Player defender = GameStandIn.SpawnRemotePlayer(701, "Sigrid", new Vector3(3f, 40f, 3f));
                // The badge code is stored on the player's ZDO under the pact key. This is what
                // makes the defender's name show blue.
                defender.m_nview.GetZDO().Set("InvasionMod_PactBadge", new CovenantBadge(Covenant.Blue, 1).Code);
                Player invader = Steps.InvaderArrives(702, "Ragnar", new CovenantBadge(Covenant.Red, 2));
                // Thirty frames let the HUD colours, the aura and the arrival effect appear.
                Start.Frames(30);

                EnemyHud.HudData hud = EnemyHud.instance.m_huds[invader];
                Assert.Equal(Color.red, hud.m_name.color);
                Assert.Equal(Color.red, hud.m_healthSlow.m_color);
                Assert.Equal(new Color(0.35f, 0.65f, 1f, 1f), EnemyHud.instance.m_huds[defender].m_name.color);
                Assert.NotNull(defender.transform.Find("invasionmod_pacto_1"));
                Transform aura = invader.transform.Find("invasionmod_aura");
                Assert.Equal(new Color(1f, 0.12f, 0.08f, 1f), aura.GetComponentInChildren<Light>().color);
                Assert.NotNull(aura.Find("senal").GetComponent<ParticleSystem>());
                Assert.Single(Steps.Named("invasionmod_llegada"));
                // The arrival's area effect must not hit characters.
                Assert.False(Steps.Named("aoe(Clone)").Last().GetComponent<Aoe>().m_hitCharacters);
                Assert.Equal("cuerno", EngineLoop.Played.Last().name);
                // The sky object and combat music need the longer 300-frame run.
                Start.Frames(300);
                Assert.True(Steps.Named("invasionmod_cielo").Single().activeInHierarchy);
                Assert.Equal("combat", MusicMan.instance.m_triggeredMusic);
                EnvSetup sky = EnvMan.instance.m_currentEnv;
                // The sky must be wet, and its fog red channel must be more than twice its green
                // channel.
                Assert.True(sky.m_isWet && sky.m_fogColorDay.r > 2f * sky.m_fogColorDay.g);

                // A huge hit with no attacker kills the host. This must end with the "Defeated"
                // banner in its colour, a single ashes object and an empty center message.
                GameStandIn.Hit(Player.m_localPlayer, null, 10000f);
                Start.Frames(1);
                Assert.Equal(new Color(0.85f, 0.82f, 0.75f, 1f), Steps.Named("Text").Select(o => o.GetComponent<UnityEngine.UI.Text>())
                    .Single(t => t.text == "Defeated").color);
                Assert.Single(Steps.Named("invasionmod_cenizas"));
                Assert.Equal("", MessageHud.instance.m_messageCenterText.text);
            }
            finally { Steps.LeaveWorld(); }
        }

        [Fact]
        public void WithTheInvadedWorldSettingOffTheSkyFadesAndTheMusicIsReleased()
        {
            try
            {
                Steps.HostInvaded("Looks2", 703, "Ulf", CovenantBadge.None);
                Start.Frames(30);
                // Turning the setting off mid-invasion must remove the sky object, clear the
                // triggered music and return to the Clear environment.
                Steps.Set("Visuals", "InvadedWorld", false);
                Start.Frames(300);
                Assert.Empty(Steps.Named("invasionmod_cielo"));
                Assert.Null(MusicMan.instance.m_triggeredMusic);
                Assert.Same(EnvMan.instance.GetEnv("Clear"), EnvMan.instance.m_currentEnv);
            }
            finally { Steps.Set("Visuals", "InvadedWorld", true); Steps.LeaveWorld(); }
        }
    }
}
