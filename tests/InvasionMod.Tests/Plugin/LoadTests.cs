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
        public void LoadingBindsTheSettingsBuildsTheServicesAndQueuesTheLoadEvent()
        {
            Assert.True(File.Exists(Path.Combine(Start.GameFolder, "BepInEx", "config", "com.null.invasionmod.cfg")));
            Assert.Contains(Jotunn.Logger.Lines, l => l.Contains("InvasionMod 0.9.8 cargado"));
            Assert.Contains(Jotunn.Logger.Lines, l => l.Contains("Servicios del mod armados."));
            Assert.NotNull(ModServices.Telemetry);
        }
    }
}
