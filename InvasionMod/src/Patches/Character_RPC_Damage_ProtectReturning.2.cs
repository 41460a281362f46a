/*
 * Makes the local player ignore incoming damage while ReturnHome reports protection; other
 * characters, and any error, let the damage through.
 */
using HarmonyLib;
using InvasionMod.Composition;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class Character_RPC_Damage_ProtectReturning
    {
        private static bool Prefix(Character __instance)
        {
            // Returning false skips the game's RPC_Damage, so no damage is applied.
            try { return __instance != Player.m_localPlayer || !ModServices.ReturnHome.IsProtected; }
            catch (System.Exception ex)
            {
                ModServices.Log.Error("VictoryPatches: no se pudo revisar el dano al invasor: " + ex);
                return true;
            }
        }
    }
}
