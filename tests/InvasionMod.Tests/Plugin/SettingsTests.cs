/*
 * Checks that values written to the config file are the ones the plugin uses. Steps.Set writes a
 * value and returns the one it replaced, and finally writes those back so later tests see the old
 * settings. The search key, skill margin and world password are followed to the panel, the gate
 * message and the lobby data; an empty password falls back to the default.
 */
using System.Linq;
using InvasionMod.Composition;
using UnityEngine;
using Xunit;

namespace InvasionMod.Tests.Plugin
{
    [Collection(PluginCollection.Name)]
    public sealed class SettingsTests
    {
        [Fact]
        public void ValuesChangedInTheConfigFileAreTheOnesThePluginUses()
        {
            KeyCode key = Steps.Set("Keys", "SearchKey", KeyCode.F6);
            int margin = Steps.Set("Security", "SkillMargin", 25);
            string password = Steps.Set("Server", "Password", "secret42");
            try
            {
                Steps.HostWorld("Settings");
                Steps.Press(KeyCode.F7);
                // Once the key is moved to F6, F7 no longer opens the panel.
                Assert.False(ModServices.SearchPanel.IsOpen);
                Steps.Press(KeyCode.F6);
                Assert.True(ModServices.SearchPanel.IsOpen);

                Steps.Click("Allow invasion");
                // Allowing invasion publishes the configured password in the lobby data.
                Assert.Equal("secret42", Steps.MyLobby("invasionmod_password"));
                // The second parameter of the last SetGate2 call is a package that begins with the
                // skill margin, 25.
                var gate = (ZPackage)ZRoutedRpc.m_sent.Last(c => c.m_method == "InvasionMod_SetGate2").m_parameters[1];
                Assert.Equal(25, new ZPackage(gate.GetArray()).ReadInt());
            }
            finally
            {
                Steps.Set("Keys", "SearchKey", key);
                Steps.Set("Security", "SkillMargin", margin);
                Steps.Set("Server", "Password", password);
                Steps.LeaveWorld();
            }
        }

        [Fact]
        public void AnEmptyPasswordInTheConfigFileIsTheDefaultOne()
        {
            string password = Steps.Set("Server", "Password", string.Empty);
            try
            {
                Steps.HostWorld("Defaults");
                Assert.Equal("invasiones", ModServices.Settings.WorldPassword);
            }
            finally
            {
                Steps.Set("Server", "Password", password);
                Steps.LeaveWorld();
            }
        }
    }
}
