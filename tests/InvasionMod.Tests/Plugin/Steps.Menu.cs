using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using InvasionMod.Composition;
using InvasionMod.Example;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

namespace InvasionMod.Tests.Plugin
{
    /// <summary>The player's steps at the menu, the invasion panel and the search (jobs 1 to 7).</summary>
    internal static partial class Steps
    {
        private static ulong s_otherOwner = 76561197999000000UL;

        /// <summary>
        /// Selects another character at the start menu (a new one the first time), so what he
        /// learns stays his; gives the one selected before.
        /// </summary>
        public static string SelectCharacter(string profile)
        {
            string selected = Game.m_profileFilename;
            Game.m_profileFilename = profile;
            return selected;
        }

        /// <summary>Presses a key for the next frame and runs it.</summary>
        public static void Press(KeyCode key)
        {
            EngineLoop.Press(key);
            Start.Frames(1);
        }

        /// <summary>The texts on screen.</summary>
        public static List<string> Shown() =>
            EngineLoop.Objects.Where(go => go.activeInHierarchy).Select(go => go.GetComponent<Text>())
                .Where(t => t != null && !string.IsNullOrEmpty(t.text)).Select(t => t.text).ToList();

        /// <summary>The last centre message of the HUD.</summary>
        public static string Hud() => MessageHud.m_shown.LastOrDefault() ?? string.Empty;

        /// <summary>
        /// Another player's world opened to invasions from another process: its lobby with the
        /// data his game and his mod publish. Left with SteamMatchmaking.LeaveLobby.
        /// </summary>
        public static CSteamID OtherWorld(string name, int tier = 0, string version = "0.9.8", string mods = null,
            bool creative = false, uint network = global::Version.m_networkVersion, string password = "secret1")
        {
            var data = new Dictionary<string, string>
            {
                ["name"] = name, ["password"] = "1", ["version"] = global::Version.GetVersionString(),
                ["networkversion"] = network.ToString(), ["invasionmod_active"] = "1", ["invasionmod_version"] = version,
                ["invasionmod_tier"] = tier.ToString(), ["invasionmod_password"] = password,
                ["invasionmod_mods"] = mods ?? ModServices.Mods.Fingerprint, ["invasionmod_creative"] = creative ? "1" : "0",
            };
            return SteamMatchmaking.CreateLobbyOf(new CSteamID(++s_otherOwner), "Owner of " + name, data);
        }

        /// <summary>Sets a setting through its bound config entry, as the .cfg would; gives the old value.</summary>
        public static T Set<T>(string section, string key, T value)
        {
            ConfigEntry<T> entry = Start.Plugin.Config.Bind(section, key, value, string.Empty);
            T old = entry.Value;
            entry.Value = value;
            return old;
        }

        /// <summary>A value of this world's own Steam lobby.</summary>
        public static string MyLobby(string key) => SteamMatchmaking.GetLobbyData(ZSteamMatchmaking.instance.m_myLobby, key);

        /// <summary>Searches the open worlds, as the panel's search does, until the search is done.</summary>
        public static void Search()
        {
            ModServices.Search.Search();
            for (int i = 0; i < 120 && !ModServices.Search.Finished; i++) Start.Frames(1);
        }

        /// <summary>
        /// Starts a world as its host, searches from the panel and joins the first world listed,
        /// as its row does (after <paramref name="beforeJoin"/>, if any).
        /// </summary>
        public static void HostAndJoinListed(string home, System.Action beforeJoin = null)
        {
            HostWorld(home);
            Press(KeyCode.F7);
            Search();
            beforeJoin?.Invoke();
            ModServices.JoinWorld.Execute(0);
            Start.Frames(1);
        }

        /// <summary>
        /// A client on his way: the server asks the world password and accepts him, and he
        /// spawns (without the host's anchor, after its wait).
        /// </summary>
        public static void Arrive(string world)
        {
            WaitUntil(() => ZNet.instance != null && !ZNet.instance.IsServer());
            GameStandIn.ServerAnswersHandshake(true);
            GameStandIn.ServerAccepts(4242L, "Host of " + world, world, "Seed9");
            WaitUntil(() => !ModServices.Travel.Pending);
        }
    }
}
