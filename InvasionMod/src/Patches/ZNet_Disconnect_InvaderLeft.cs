/*
 * Before ZNet.Disconnect runs, the welcome, visitor-check and expeller services are told that the
 * peer's uid has left. PeerLeft is shared with the reconnect patch.
 */
using HarmonyLib;
using InvasionMod.Composition;

namespace InvasionMod.Patches
{
    // Cuando un jugador se desconecta, los servicios de la visita lo dan por ido.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    internal static class ZNet_Disconnect_InvaderLeft
    {
        private static void Prefix(ZNetPeer peer)
        {
            // Errors are logged and swallowed so the disconnect itself always proceeds.
            try { if (peer != null) PeerLeft(peer.m_uid); }
            catch (System.Exception e)
            {
                ModServices.Log.Error("No se pudo procesar la salida de un jugador: " + e);
            }
        }

        internal static void PeerLeft(long uid)
        {
            ModServices.WelcomeInvader.OnPeerLeft(uid);
            ModServices.VisitorCheck.OnPeerLeft(uid);
            ModServices.Expeller.OnPeerLeft(uid);
        }
    }
}
