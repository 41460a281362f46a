/*
 * Stops the local player from starting an attack while ReturnHome protection is active and reports
 * the attack as not started; other characters, and any exception, fall through to the game's own
 * StartAttack.
 */
using HarmonyLib;
using InvasionMod.Composition;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class Humanoid_StartAttack_ProtectReturning
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            try
            {
                if (__instance == Player.m_localPlayer && ModServices.ReturnHome.IsProtected)
                {
                    // __result false tells callers that no attack began, and returning false skips
                    // the original.
                    __result = false;
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                ModServices.Log.Error("VictoryPatches: no se pudo revisar el ataque del invasor: " + ex);
            }
            return true;
        }
    }
}
