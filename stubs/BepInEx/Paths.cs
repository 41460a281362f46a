// Stand-in for BepInEx.Paths: the loader's folders inside the game folder. Whoever loads the
// plugins points them at a game folder with SetGamePath (stand-in only); until then the current
// folder is the game folder.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        static Paths()
        {
            SetGamePath(Directory.GetCurrentDirectory());
        }

        /// <summary>&lt;game&gt;/BepInEx/config: the plugins' .cfg files and data.</summary>
        public static string ConfigPath { get; private set; }

        /// <summary>&lt;game&gt;/BepInEx/patchers: the preloader patchers' DLLs.</summary>
        public static string PatcherPluginPath { get; private set; }

        /// <summary>Stand-in only: points every path at the BepInEx folder of <paramref name="gameFolder"/>.</summary>
        public static void SetGamePath(string gameFolder)
        {
            string bepInEx = Path.Combine(Path.GetFullPath(gameFolder), "BepInEx");
            ConfigPath = Path.Combine(bepInEx, "config");
            PatcherPluginPath = Path.Combine(bepInEx, "patchers");
        }
    }
}
