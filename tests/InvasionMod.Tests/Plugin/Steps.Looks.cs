using System.Linq;
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Covenants;
using InvasionMod.Example;
using UnityEngine;
using UnityEngine.UI;

namespace InvasionMod.Tests.Plugin
{
    /// <summary>Steps of the pact, looks, telemetry and robustness tests.</summary>
    internal static partial class Steps
    {
        /// <summary>The log's lines from line <paramref name="from"/> on, as one text.</summary>
        public static string LogSince(int from) => string.Join("\n", Jotunn.Logger.Lines.Skip(from));

        /// <summary>The telemetry backend's stored documents.</summary>
        public static string[] Stored() =>
            System.IO.File.Exists(TelemetryBackend.TelemetryService.StorePath)
                ? System.IO.File.ReadAllLines(TelemetryBackend.TelemetryService.StorePath) : new string[0];

        /// <summary>Walks the local player to the start stones and presses the use key.</summary>
        public static void UseStones()
        {
            ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out Vector3 stones);
            Player.m_localPlayer.transform.position = stones;
            Start.Frames(1);
            EngineLoop.Press(KeyCode.E);
            Start.Frames(1);
        }

        /// <summary>
        /// Peer <paramref name="uid"/> joins the hosted world as an invader: his character, tagged
        /// by his own side (invader, arrival time, pact badge), then his pact and his arrival.
        /// </summary>
        public static Player InvaderArrives(long uid, string name, CovenantBadge badge)
        {
            GameStandIn.PeerConnects(uid, name, ModServices.Settings.WorldPassword);
            Player invader = GameStandIn.SpawnRemotePlayer(uid, name, new Vector3(5f, 40f, 5f));
            ZDO zdo = invader.m_nview.GetZDO();
            zdo.Set("InvasionMod_Invader", true);
            zdo.Set("InvasionMod_InvaderAt", (long)ZNet.instance.GetTimeSeconds());
            zdo.Set("InvasionMod_PactBadge", badge.Code);
            ZRoutedRpc.instance.Deliver(uid, "InvasionMod_InvaderPact", badge.Code);
            ZRoutedRpc.instance.Deliver(uid, "InvasionMod_InvaderArrived2", 0);
            Start.Frames(2);
            return invader;
        }

        /// <summary>The live objects named <paramref name="name"/>.</summary>
        public static GameObject[] Named(string name) => EngineLoop.Objects.Where(o => o.name == name).ToArray();

        /// <summary>Hosts <paramref name="world"/>, opens it, and peer <paramref name="uid"/> invades it.</summary>
        public static Player HostInvaded(string world, long uid, string name, CovenantBadge badge)
        {
            HostWorld(world);
            OpenWorld();
            return InvaderArrives(uid, name, badge);
        }

        /// <summary>Drops the local character's pact, tokens and waits, so the next test starts with none.</summary>
        public static void ForgetPact()
        {
            if (Player.m_localPlayer == null) return;
            foreach (string key in Player.m_localPlayer.m_customData.Keys.Where(k => k.StartsWith("InvasionMod_Pact")).ToList())
                Player.m_localPlayer.m_customData.Remove(key);
        }
    }
}
