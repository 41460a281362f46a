using System;
using System.IO;
using InvasionMod.Example;
using Xunit;

namespace InvasionMod.Tests.Plugin
{
    /// <summary>
    /// The plugin loaded once for the process, as the start loads it (ModServices builds once):
    /// every plugin test shares it, in one collection, and resets through the game's own events.
    /// </summary>
    public sealed class LoadedPlugin
    {
        public LoadedPlugin()
        {
            string folder = Path.Combine(Path.GetTempPath(), "invasionmod-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("STEAM_STANDIN_LOBBIES", Path.Combine(folder, "lobbies"));
            Start.Load(Path.Combine(folder, "game"));
            Start.Frames(2);
        }
    }

    [CollectionDefinition(Name)]
    public sealed class PluginCollection : ICollectionFixture<LoadedPlugin>
    {
        public const string Name = "Plugin";
    }
}
