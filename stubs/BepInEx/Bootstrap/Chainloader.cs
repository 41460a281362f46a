// Stand-in for BepInEx.Bootstrap.Chainloader and BepInEx.PluginInfo: the list of loaded plugins,
// keyed by GUID, filled by whoever loads the plugins.
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
