/*
 * Runs before the game applies damage to a character and drops the hit when this client is the
 * host, owns the victim, at least one visitor is unverified, and the visitor check blocks damage
 * from the attacker's peer.
 */
using HarmonyLib;
using InvasionMod.Composition;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPC_Damage_BlockUnverified
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            try
            {
                // These early returns skip the peer lookup entirely in the common case of no
                // unverified visitors.
                if (hit == null || ModServices.VisitorCheck.UnverifiedCount == 0 || !ModServices.Session.IsHost) return true;        // nada que revisar
                if (__instance.m_nview == null || !__instance.m_nview.IsOwner()) return true;        // quien aplica el golpe es el dueno de la victima

                long attacker = ModServices.Peers.PeerOfCharacter(hit.m_attacker);
                // A result of 0 means the attacker maps to no peer, and that damage always goes
                // through.
                return attacker == 0 || !ModServices.VisitorCheck.BlocksDamageFrom(attacker);        // bote, torre, jefe: no son peers
            }
            catch (System.Exception ex)
            {
                ModServices.Log.Error("No se pudo revisar el dano de un visitante: " + ex);
                // On any exception the hit goes through, so a failure here never makes characters
                // unhittable.
                return true;
            }
        }
    }
}
