/*
 * On the server, before ZNet handles a peer-info RPC, this finds the peer that owns that RPC
 * connection. If that peer already has a uid, it goes through the same PeerLeft path as a
 * disconnect, and its character id is cleared so the incoming info registers it as a fresh entry.
 */
using HarmonyLib;
using InvasionMod.Composition;

namespace InvasionMod.Patches
{
    // Si un peer ya conocido vuelve a anunciarse por la misma conexion, se lo trata como salida y entrada nueva.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
    internal static class ZNet_RPC_PeerInfo_ReusedPeer
    {
        private static void Prefix(ZNet __instance, ZRpc rpc)
        {
            try
            {
                if (__instance == null || rpc == null || !__instance.IsServer()) return;
                ZNetPeer peer = null;
                // Peers are matched by RPC object identity, since only the connection ties the
                // incoming call to a peer.
                foreach (ZNetPeer candidate in __instance.GetPeers())
                {
                    if (candidate != null && candidate.m_rpc == rpc) { peer = candidate; break; }
                }
                // A peer with uid 0 is skipped, so only peers that already carry a uid are reset.
                if (peer == null || peer.m_uid == 0) return;
                ModServices.Log.Info("El peer " + peer.m_uid + " (" + peer.m_playerName + ") volvio a entrar por la misma conexion tras un corte: se lo trata como salida y entrada nueva.");
                ZNet_Disconnect_InvaderLeft.PeerLeft(peer.m_uid);
                peer.m_characterID = ZDOID.None;
            }
            catch (System.Exception e)
            {
                ModServices.Log.Error("No se pudo procesar la reconexion de un jugador: " + e);
            }
        }
    }
}
