using System.Linq;
using InvasionMod.Composition;
using InvasionMod.Example;
using UnityEngine;
using UnityEngine.UI;

namespace InvasionMod.Tests.Plugin
{
    /// <summary>The game's steps the plugin tests share, each through the stand-in game.</summary>
    internal static partial class Steps
    {
        /// <summary>Starts a world as its host from the start menu, until the player has spawned.</summary>
        public static void HostWorld(string name = "Midgard", string seed = "Seed1")
        {
            FejdStartup.instance.m_world = SaveSystem.AddWorld(name, seed);
            FejdStartup.instance.OnWorldStart();
            Start.Frames(30);
        }

        /// <summary>Leaves the world for the start menu, as the game's logout does.</summary>
        public static void LeaveWorld()
        {
            if (Game.instance != null) Game.instance.Logout();
            Start.Frames(5);
        }

        /// <summary>The <paramref name="nth"/> shown button labelled <paramref name="label"/>.</summary>
        public static Button Button(string label, int nth = 0) =>
            EngineLoop.Objects.Where(o => o.activeInHierarchy && o.GetComponent<Button>() != null)
                .Where(o => o.GetComponentInChildren<Text>()?.text == label)
                .ElementAt(nth).GetComponent<Button>();

        /// <summary>Clicks the <paramref name="nth"/> shown button labelled <paramref name="label"/>, then runs a frame.</summary>
        public static void Click(string label, int nth = 0)
        {
            Button(label, nth).onClick.Invoke();
            Start.Frames(1);
        }

        /// <summary>Opens the hosted world to invasions through the search panel's button.</summary>
        public static void OpenWorld()
        {
            Press(ModServices.Settings.SearchKey);
            Click("Allow invasion");
            Press(ModServices.Settings.SearchKey);
        }
    }
}
