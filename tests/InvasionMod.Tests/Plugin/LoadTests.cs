/*
 * Checks what loading the plugin leaves behind: the config file with its defaults, the startup log
 * lines, the patched menu, and the queued telemetry event.
 */
using System.IO;
using System.Linq;
using InvasionMod.Composition;
using InvasionMod.Example;
using Xunit;

namespace InvasionMod.Tests.Plugin
{
    [Collection(PluginCollection.Name)]
    public sealed class LoadTests
    {
        [Fact]
        public void LoadingBindsTheSettingsBuildsTheServicesAppliesThePatchesAndQueuesTheLoadEvent()
        {
            string config = File.ReadAllText(Path.Combine(Start.GameFolder, "BepInEx", "config", "com.null.invasionmod.cfg"));
            Assert.Contains("SearchKey = F7", config);
            Assert.Contains("Password = invasiones", config);
            // The log lines are matched in the exact wording the plugin writes.
            Assert.Contains(Jotunn.Logger.Lines, l => l.Contains("InvasionMod 0.9.8 cargado"));
            Assert.Contains(Jotunn.Logger.Lines, l => l.Contains("Servicios del mod armados."));

            // The menu's Update is patched: the mod locks the server password field.
            Start.Frames(1);
            Assert.True(FejdStartup.instance.m_serverPassword.readOnly);

            // Flushing is not treated as immediate. The test polls until the store file exists and
            // contains the event before asserting on it.
            ModServices.Telemetry.FlushSoon();
            Steps.WaitUntil(() => File.Exists(TelemetryBackend.TelemetryService.StorePath)
                && File.ReadAllText(TelemetryBackend.TelemetryService.StorePath).Contains("mod_loaded"));
            Assert.Contains("\"mod_loaded\"", File.ReadAllText(TelemetryBackend.TelemetryService.StorePath));
        }
    }
}
