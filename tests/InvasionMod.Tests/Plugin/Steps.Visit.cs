using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InvasionMod.Composition;
using InvasionMod.Example;
using InvasionMod.Infrastructure.Net;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

namespace InvasionMod.Tests.Plugin
{
    /// <summary>
    /// The steps of a visit. The other side is another peer: the stand-in game plays its answers
    /// (GameStandIn) and its mod's routed calls arrive through ZRoutedRpc.instance.Deliver.
    /// </summary>
    internal static partial class Steps
    {
        public const long HostUid = 4200042L;
        public const ulong HostSteamId = 76561190000004242UL;
        public const string HostName = "Ragnar";

        /// <summary>Where the foreign host stands, as his anchor tells.</summary>
        public static readonly Vector3 HostSpot = new Vector3(100f, 30f, 100f);

        /// <summary>Runs frames lasting <paramref name="seconds"/> of game time.</summary>
        public static void Wait(float seconds)
        {
            for (float t = 0f; t < seconds; t += 0.25f)
            {
                EngineLoop.Step(0.25f);
                SteamAPI.RunCallbacks();
            }
        }

        /// <summary>Runs frames until <paramref name="done"/> holds, for at most <paramref name="seconds"/> of game time.</summary>
        public static void WaitUntil(Func<bool> done, float seconds = 60f)
        {
            for (int i = 0; i < seconds * 4 && !done(); i++) Wait(0.25f);
        }

        /// <summary>Puts an item of the prefab in the local player's inventory, equipped or not.</summary>
        public static ItemDrop.ItemData Give(string prefab, bool equip = false)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item = player.GetInventory().AddItem(prefab, 1, 1, 0, 0L, string.Empty, true, false);
            if (equip) player.EquipItem(item);
            return item;
        }

        /// <summary>
        /// From the start menu: the home world is hosted (<paramref name="atHome"/> runs there),
        /// the trip goes to another player's open world, whose server answers and accepts, and
        /// whose mod sends what it sends a newcomer (the anchor, unless <paramref name="anchor"/>
        /// is false, the gate with the host's skills, the invasion state), until the invader
        /// stands there.
        /// </summary>
        public static void ArriveAsInvader(int gateTier, Action atHome = null, bool anchor = true,
            string world = "Niflheim", params (Skills.SkillType skill, float level)[] hostSkills)
        {
            HostWorld();
            atHome?.Invoke();
            // The other player's world, as his process lists it: a lobby file in the shared folder.
            ulong lobby = 109775249000000000UL + (ulong)UnityEngine.Random.Range(1, 1000000);
            string file = Path.Combine(SteamMatchmaking.Folder, lobby + ".lobby");
            File.WriteAllText(file, "#type=k_ELobbyTypePublic\n#owner=" + HostSteamId + "\n#ownername=" + HostName +
                "\n#server=" + HostSteamId + "\nname=" + world + "\npassword=0\nversion=" + global::Version.GetVersionString() +
                "\nnetworkversion=" + global::Version.m_networkVersion + "\n");
            ModServices.Travel.Request(lobby, HostSteamId, world + " (" + HostName + ")", world);
            Wait(2f);
            File.Delete(file);
            GameStandIn.ServerAnswersHandshake(false);
            GameStandIn.ServerAccepts(HostUid, HostName, world, "Seed2");
            if (anchor) HostSends(InvasionModNet.RpcSpawnAnchor, HostSpot);
            var skills = new ZPackage();
            skills.Write(5);
            skills.Write(hostSkills.Length);
            foreach (var (skill, level) in hostSkills)
            {
                skills.Write((int)skill);
                skills.Write(level);
            }
            HostSends(InvasionModNet.RpcSetGate, gateTier, skills);
            HostSends(InvasionModNet.RpcInvasionState, false);
            WaitUntil(() => ModServices.Visit.IsInvader);
        }

        /// <summary>A routed call from the foreign host's mod.</summary>
        public static void HostSends(string rpc, params object[] args) => ZRoutedRpc.instance.Deliver(HostUid, rpc, args);

        /// <summary>As host: a peer joins with the world's password and his character appears.</summary>
        public static Player PeerJoins(long uid, string name)
        {
            GameStandIn.PeerConnects(uid, name, ModServices.Settings.WorldPassword);
            Start.Frames(1);
            return GameStandIn.SpawnRemotePlayer(uid, name, new Vector3(10f, 30f, 10f));
        }

        /// <summary>As host: a peer's mod announces him as an invader of that character tier.</summary>
        public static void PeerInvades(long uid, int tier) => ZRoutedRpc.instance.Deliver(uid, InvasionModNet.RpcInvaderArrived, tier);

        /// <summary>As host: a peer's mod reports the cap it applied and what it carries.</summary>
        public static void PeerReports(long uid, int appliedTier, int highestItemTier, string mods = null)
        {
            var report = new ZPackage();
            report.Write(InvasionMod.Plugin.PluginVersion);
            report.Write(mods ?? ModServices.Mods.Fingerprint);
            report.Write(appliedTier);
            report.Write(highestItemTier);
            ZRoutedRpc.instance.Deliver(uid, InvasionModNet.RpcVisitorReport, report);
        }

        /// <summary>The routed calls sent since <paramref name="mark"/> (a count of ZRoutedRpc.m_sent).</summary>
        public static List<string> SentSince(int mark) => ZRoutedRpc.m_sent.Skip(mark).Select(c => c.ToString()).ToList();

        /// <summary>The HUD messages shown since <paramref name="mark"/> (a count of MessageHud.m_shown).</summary>
        public static List<string> HudSince(int mark) => MessageHud.m_shown.Skip(mark).ToList();

        /// <summary>Whether a shown text (a banner, the curtain) holds <paramref name="text"/>.</summary>
        public static bool Showing(string text) =>
            EngineLoop.Objects.Any(o => o.activeInHierarchy && o.GetComponents<Text>().Any(t => t.text.Contains(text)));

        /// <summary>
        /// Ends a visit's test at the start menu with the character as it began: nothing carried,
        /// eaten, learnt or sworn, and no stash.
        /// </summary>
        public static void EndVisit()
        {
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                player.GetInventory().GetAllItems().Clear();
                player.m_customData.Clear();
                player.m_knownMaterial.Clear();
                player.m_foods.Clear();
                player.GetSkills().GetSkillList().Clear();
                player.SetGuardianPower(string.Empty);
            }
            LeaveWorld();
            ModServices.Stash.Clear();
        }
    }
}
