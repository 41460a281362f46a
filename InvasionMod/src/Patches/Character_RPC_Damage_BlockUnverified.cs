/*
 * A Harmony prefix on Character.RPC_Damage that drops a hit by returning false, which skips the
 * original method. It drops the hit only on the host, while some visitor is unverified, when this
 * machine owns the target and when VisitorCheck blocks the attacker's peer. Any exception is
 * logged and the hit goes through.
 */
using System;
using HarmonyLib;
using InvasionMod.Composition;

namespace InvasionMod.Patches
{
    /// <summary>En el host, el dano de un visitante aun sin verificar no llega.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPC_Damage_BlockUnverified
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            try
            {
                // The cheapest checks run first, so with no unverified visitors the hit passes at
                // once.
                if (hit == null || ModServices.VisitorCheck.UnverifiedCount == 0 || !ModServices.Session.IsHost)
                {
                    return true;
                }
                // Only the owner applies the damage, so other machines let it pass.
                if (__instance.m_nview == null || !__instance.m_nview.IsOwner())
                {
                    return true;
                }

                var attackerPeer = ModServices.Peers.PeerOfCharacter(hit.m_attacker);
                // An attacker with no peer, such as peer 0, always passes.
                return attackerPeer == 0L || !ModServices.VisitorCheck.BlocksDamageFrom(attackerPeer);
            }
            catch (Exception ex)
            {
                ModServices.Log.Error("No se pudo revisar el dano de un visitante: " + ex);
                return true;
            }
        }
    }
}
