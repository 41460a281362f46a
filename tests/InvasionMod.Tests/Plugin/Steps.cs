using InvasionMod.Example;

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
    }
}
