/*
 * Checks the mod's main-menu behaviour. With ForceCommunity on, the server toggles are locked on
 * and the configured world password replaces any typed one, and the hosted world is remembered as
 * home and can be restarted. Forcing is skipped, with a logged reason, when the password is
 * written inside the world name. With the setting off, the toggles are left to the player.
 * Settings changed through Steps.Set are restored in finally.
 */
using InvasionMod.Composition;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Example;
using Xunit;

namespace InvasionMod.Tests.Plugin
{
    [Collection(PluginCollection.Name)]
    public sealed class MainMenuTests
    {
        [Fact]
        public void TheMenuShowsTheBadgeAndAWorldStartsAsACommunityServerAndIsRememberedAsHome()
        {
            try
            {
                Start.Frames(1);
                FejdStartup menu = FejdStartup.instance;
                Assert.Contains("InvasionMod 0.9.8", Steps.Shown());
                // With forcing on, the open, public and crossplay toggles are all on and none can
                // be changed.
                Assert.True(menu.m_openServerToggle.isOn && menu.m_publicServerToggle.isOn && menu.m_crossplayServerToggle.isOn);
                Assert.False(menu.m_openServerToggle.interactable || menu.m_publicServerToggle.interactable || menu.m_crossplayServerToggle.interactable);
                // The typed password must be ignored: the world ends up with the configured
                // password, which the guest below uses to connect.
                menu.m_serverPassword.text = "typed";

                Steps.HostWorld("Homeland");
                Assert.Equal("invasiones", ModServices.Settings.WorldPassword);
                Assert.NotNull(GameStandIn.PeerConnects(77L, "Guest", "invasiones"));
                Assert.DoesNotContain("InvasionMod 0.9.8", Steps.Shown());
                Assert.Contains(Jotunn.Logger.Lines, l => l.Contains("Servidor forzado: comunidad + crossplay"));

                // Leaving records "Homeland" as home, so TryStartHome starts it again after 30
                // frames.
                Steps.LeaveWorld();
                Assert.Equal(HomeStartResult.Started, ModServices.HomeWorld.TryStartHome());
                Start.Frames(30);
                Assert.Equal("Homeland", ZNet.GetWorldIfIsHost()?.m_name);
            }
            finally
            {
                Steps.LeaveWorld();
            }
        }

        [Fact]
        public void APasswordInsideTheWorldNameIsNotForcedAndSaysWhy()
        {
            // Set returns the previous value for restoring. "idgar" occurs inside "Midgard", so
            // forcing must be skipped with that reason logged.
            string password = Steps.Set("Server", "Password", "idgar");
            try
            {
                Steps.HostWorld("Midgard");
                Assert.Contains(Jotunn.Logger.Lines, l => l.Contains("No se forzo comunidad: la clave esta escrita dentro del nombre del mundo ('Midgard')"));
            }
            finally
            {
                Steps.Set("Server", "Password", password);
                Steps.LeaveWorld();
            }
        }

        [Fact]
        public void WithoutForceCommunityTheMenuOptionsAreLeftToThePlayer()
        {
            // With ForceCommunity off, the open toggle stays off and can be changed after leaving
            // the world.
            bool force = Steps.Set("Server", "ForceCommunity", false);
            try
            {
                Steps.HostWorld("Private");
                Steps.LeaveWorld();
                FejdStartup menu = FejdStartup.instance;
                Assert.False(menu.m_openServerToggle.isOn);
                Assert.True(menu.m_openServerToggle.interactable);
            }
            finally
            {
                Steps.Set("Server", "ForceCommunity", force);
                Steps.LeaveWorld();
            }
        }
    }
}
