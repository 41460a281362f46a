using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Steamworks;
using UnityEngine;

namespace InvasionMod.Example
{
    /// <summary>
    /// The host's part: lays out the game folder, lists the plugins the loader would load, starts
    /// the game at its menu with the items of items.txt, adds the plugin to a GameObject as the
    /// mod loader does (Awake builds the services and applies the patches), and runs frames.
    /// </summary>
    public static class Start
    {
        public static BaseUnityPlugin Plugin { get; private set; }

        public static string GameFolder { get; private set; }

        public static BaseUnityPlugin Load(string gameFolder)
        {
            GameFolder = Path.GetFullPath(gameFolder);
            Directory.CreateDirectory(Path.Combine(GameFolder, "BepInEx", "config"));
            Paths.SetGamePath(GameFolder);
            if (Environment.GetEnvironmentVariable("INVASIONMOD_TELEMETRY_STORE") == null)
                TelemetryBackend.TelemetryService.StorePath = Path.Combine(GameFolder, "telemetry-backend", "documents.jsonl");

            // The mod loader finds the plugin class by its BepInPlugin attribute.
            Type pluginType = typeof(Composition.ModServices).Assembly.GetTypes()
                .Single(t => t.IsSubclassOf(typeof(BaseUnityPlugin)));
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            Chainloader.PluginInfos[Jotunn.Main.ModGuid] = new PluginInfo { Metadata = new BepInPlugin(Jotunn.Main.ModGuid, "Jotunn", "2.20.0") };
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };

            GameStandIn.Boot();
            LoadItems(Path.Combine(AppContext.BaseDirectory, "items.txt"));

            Plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(pluginType);
            return Plugin;
        }

        /// <summary>Runs <paramref name="count"/> frames of the engine, Steam's callbacks included.</summary>
        public static void Frames(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.Step();
                SteamAPI.RunCallbacks();
            }
        }

        private static void LoadItems(string file)
        {
            foreach (string line in File.ReadAllLines(file))
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 4 || words[0].StartsWith("#")) continue;
                GameObject prefab = ObjectDB.instance.AddItem(words[0], words[1],
                    Enum.Parse<ItemDrop.ItemData.ItemType>(words[2]), int.Parse(words[3]));
                if (words.Length > 7 && words[4] == "food")
                {
                    ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                    shared.m_food = float.Parse(words[5], CultureInfo.InvariantCulture);
                    shared.m_foodStamina = float.Parse(words[6], CultureInfo.InvariantCulture);
                    shared.m_foodEitr = float.Parse(words[7], CultureInfo.InvariantCulture);
                }
                int recipe = Array.IndexOf(words, "=");
                if (recipe > 3) ObjectDB.instance.AddRecipe(words[0], words.Skip(recipe + 1).ToArray());
            }
        }
    }
}
