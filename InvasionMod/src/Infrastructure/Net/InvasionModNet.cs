/*
 * Wraps Valheim's ZRoutedRpc for the mod's messages. Instance methods send messages, the static
 * Register method hooks up the receivers, and private helpers encode and decode skill sets and
 * visitor reports as ZPackages. Every sender returns without sending when ZRoutedRpc.instance is
 * null, so calls made before networking exists are dropped. Register hands each decoded payload to
 * a core callback together with the sender's peer id; malformed packages decode to null or
 * HostSkills.Unknown instead of throwing. ValheimPeerDirectory answers peer queries through ZNet's
 * peer list.
 */
using System;
using System.Collections.Generic;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Spawn;
using UnityEngine;

namespace InvasionMod.Infrastructure.Net
{
    /// <summary>
    /// RPCs del mod usando ZRoutedRpc directo.
    ///
    /// <para>No interpretamos nada aqui: solo leemos el ZPackage y entregamos numeros o strings a
    /// core.</para>
    /// </summary>
    internal sealed class InvasionModNet : INetworkGateway
    {
        /// <summary>
        /// These strings are the registration keys, so the sender and the receiver must use exactly
        /// the same name for a message to be delivered.
        /// </summary>
        public const string RpcSetPvp = "InvasionMod_SetPvp";
        public const string RpcSetGate = "InvasionMod_SetGate2";
        public const string RpcHostDied = "InvasionMod_HostDied";
        public const string RpcExpelled = "InvasionMod_Expelled";
        public const string RpcPlayerDied = "InvasionMod_PlayerDied2";
        public const string RpcInvaderArrived = "InvasionMod_InvaderArrived2";
        public const string RpcInvaderPact = "InvasionMod_InvaderPact";
        public const string RpcInvasionState = "InvasionMod_InvasionState";
        public const string RpcVisitorReport = "InvasionMod_VisitorReport";
        public const string RpcSpawnAnchor = "InvasionMod_SpawnAnchor";

        /// <summary>
        /// The ZRoutedRpc instance that already carries the new-peer hook, compared by reference in
        /// Register.
        /// </summary>
        private static ZRoutedRpc _hookedRpc;

        /// <summary>
        /// Returns 0 when no ZRoutedRpc exists.
        /// </summary>
        public static long ServerPeerId
        {
            get
            {
                if (ZRoutedRpc.instance == null)
                {
                    return 0;
                }

                return ZRoutedRpc.instance.GetServerPeerID();
            }
        }

        public void SendVisitorReport(VisitorReport report)
        {
            if (ZRoutedRpc.instance == null || report == null)
            {
                return;
            }

            // The field order must match ReadReport: two strings followed by two ints.
            ZPackage package = new ZPackage();
            package.Write(report.ModVersion);
            package.Write(report.ModsFingerprint);
            package.Write(report.AppliedTier);
            package.Write(report.HighestItemTier);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RpcVisitorReport, package);
        }

        private static VisitorReport ReadReport(ZPackage package)
        {
            if (package == null)
            {
                return null;
            }

            try
            {
                // C# evaluates arguments left to right, so the reads happen in the same order as
                // the writes in SendVisitorReport.
                return new VisitorReport(package.ReadString(), package.ReadString(), package.ReadInt(), package.ReadInt());
            }
            catch (Exception)
            {
                // A truncated or mismatched package yields null, and onVisitorReport receives that
                // null.
                return null;
            }
        }

        public void BroadcastPvp(bool forced)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcSetPvp, forced);
        }

        public void BroadcastGate(int tier, HostSkills hostSkills)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            // Skills travel as a nested ZPackage, so the RPC signature stays <int, ZPackage>
            // however many levels are sent.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcSetGate, tier, WriteSkills(hostSkills));
        }

        private static ZPackage WriteSkills(HostSkills skills)
        {
            // A null argument is encoded as Unknown, so the receiver always gets a package it can
            // read. The layout is margin, count, then count pairs of int skill and float level.
            skills = skills ?? HostSkills.Unknown;
            ZPackage package = new ZPackage();
            package.Write(skills.Margin);
            package.Write(skills.Levels.Count);
            foreach (KeyValuePair<int, float> level in skills.Levels)
            {
                package.Write(level.Key);
                package.Write(level.Value);
            }

            return package;
        }

        private static HostSkills ReadSkills(ZPackage package)
        {
            if (package == null)
            {
                return HostSkills.Unknown;
            }

            try
            {
                int margin = package.ReadInt();
                int count = package.ReadInt();
                // The capacity is clamped to the range 0 to 64, so a corrupt count cannot request
                // a negative or huge preallocation.
                List<KeyValuePair<int, float>> levels = new List<KeyValuePair<int, float>>(Math.Max(0, Math.Min(count, 64)));
                // A negative count means the loop never runs, which gives an empty level list. A
                // count larger than the data makes a read throw, and the catch then returns
                // Unknown.
                for (int i = 0; i < count; i++)
                {
                    int skill = package.ReadInt();
                    float level = package.ReadSingle();
                    levels.Add(new KeyValuePair<int, float>(skill, level));
                }

                return new HostSkills(levels, margin);
            }
            catch (Exception)
            {
                return HostSkills.Unknown;
            }
        }

        public void BroadcastHostDied(string hostName, long killerPeer)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcHostDied, hostName, killerPeer);
        }

        public void SendExpelled(long peer, string reason)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            // A null reason is sent as an empty string, so the receiver always gets a string.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcExpelled, reason ?? string.Empty);
        }

        public void BroadcastPlayerDied(string playerName, long killerPeer)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcPlayerDied, playerName, killerPeer);
        }

        public void AnnounceInvader(int characterTier, int covenantBadge)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            // Both messages go to the server, not to everybody.
            long server = ZRoutedRpc.instance.GetServerPeerID();
            // A badge of 0 means no pact message is sent. Otherwise the pact RPC is invoked before
            // the arrival RPC.
            if (covenantBadge != 0)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcInvaderPact, covenantBadge);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(server, RpcInvaderArrived, characterTier);
        }

        public void BroadcastInvasion(bool active)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcInvasionState, active);
        }

        public void SendSpawnAnchor(long peer, SpawnPoint hostPosition)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            // The SpawnPoint is converted to a Vector3 because the receiver is registered with a
            // Vector3 parameter.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcSpawnAnchor, new Vector3(hostPosition.X, hostPosition.Y, hostPosition.Z));
        }

        /// <summary>
        /// Registra todos los RPCs del mod. El aviso de peer nuevo se engancha una sola vez por
        /// instancia de ZRoutedRpc.
        /// </summary>
        public static void Register(
            Action<bool> onPvp,
            Action<long, int, HostSkills> onGate,
            Action<long, string, long> onHostDied,
            Action<long, string, long> onPlayerDied,
            Action<long, int> onInvaderPact,
            Action<long, int> onInvaderArrived,
            Action<long, bool> onInvasionState,
            Action<long, SpawnPoint> onSpawnAnchor,
            Action<long, VisitorReport> onVisitorReport,
            Action<long, string> onExpelled,
            Action<long> onNewPeer)
        {
            // If this is called before ZRoutedRpc exists, nothing is registered and the method has
            // to be called again later.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            // The sender's peer id is discarded for this message only; every other handler passes
            // it on.
            ZRoutedRpc.instance.Register<bool>(RpcSetPvp, (sender, forced) => onPvp(forced));
            ZRoutedRpc.instance.Register<int, ZPackage>(RpcSetGate, (sender, tier, skills) => onGate(sender, tier, ReadSkills(skills)));
            ZRoutedRpc.instance.Register<string, long>(RpcHostDied, (sender, hostName, killer) => onHostDied(sender, hostName, killer));
            ZRoutedRpc.instance.Register<string, long>(RpcPlayerDied, (sender, name, killer) => onPlayerDied(sender, name, killer));
            ZRoutedRpc.instance.Register<int>(RpcInvaderPact, (sender, badge) => onInvaderPact(sender, badge));
            ZRoutedRpc.instance.Register<int>(RpcInvaderArrived, (sender, tier) => onInvaderArrived(sender, tier));
            ZRoutedRpc.instance.Register<bool>(RpcInvasionState, (sender, active) => onInvasionState(sender, active));
            ZRoutedRpc.instance.Register<Vector3>(RpcSpawnAnchor, (sender, position) => onSpawnAnchor(sender, new SpawnPoint(position.x, position.y, position.z)));
            ZRoutedRpc.instance.Register<ZPackage>(RpcVisitorReport, (sender, package) => onVisitorReport(sender, ReadReport(package)));
            ZRoutedRpc.instance.Register<string>(RpcExpelled, (sender, reason) => onExpelled(sender, reason));

            // The RPC handlers above are registered on every call, but m_onNewPeer is subscribed
            // only once per ZRoutedRpc instance. A different instance gets its own subscription.
            if (_hookedRpc == ZRoutedRpc.instance)
            {
                return;
            }

            _hookedRpc = ZRoutedRpc.instance;
            // The lambda captures the onNewPeer from this call. Later Register calls on the same
            // instance do not replace it.
            ZRoutedRpc.instance.m_onNewPeer += peer => onNewPeer(peer);
        }
    }

    /// <summary>
    /// Unica puerta del mod a los peers: si el peer existe, si ya mando su personaje (el ancla),
    /// su nombre, a que peer pertenece un personaje y la expulsion.
    /// </summary>
    public sealed class ValheimPeerDirectory : IPeerDirectory
    {
        public bool IsSpawned(long peer)
        {
            ZNetPeer netPeer = Find(peer);
            // A peer counts as spawned when it has a character id whose UserID equals the peer id.
            // For example, peer 42 with character UserID 42 gives true, and a peer with no
            // character gives false.
            return netPeer != null && !netPeer.m_characterID.IsNone() && netPeer.m_characterID.UserID == peer;
        }

        public string NameOf(long peer)
        {
            // An unknown peer, or the absence of ZNet, gives an empty string rather than null.
            return Find(peer)?.m_playerName ?? string.Empty;
        }

        public void Kick(long peer)
        {
            ZNetPeer netPeer = Find(peer);
            if (netPeer != null && ZNet.instance != null)
            {
                ZNet.instance.InternalKick(netPeer);
            }
        }

        public long PeerOfCharacter(ZDOID character)
        {
            // Returns 0 for a none id, when ZNet is missing, or when no peer matches after a
            // linear scan of the peers.
            if (character.IsNone() || ZNet.instance == null)
            {
                return 0;
            }

            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer != null && peer.m_characterID == character)
                {
                    return peer.m_uid;
                }
            }

            return 0;
        }

        private static ZNetPeer Find(long peer)
        {
            // Returns null whenever ZNet does not exist.
            return ZNet.instance != null ? ZNet.instance.GetPeer(peer) : null;
        }
    }
}
