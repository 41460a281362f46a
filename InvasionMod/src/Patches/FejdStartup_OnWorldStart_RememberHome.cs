/*
 * After OnWorldStart, stores the start menu's options for the player's own world, but only when a
 * world is actually being started; a failure only logs a warning.
 */
using HarmonyLib;
using InvasionMod.Composition;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(FejdStartup), "OnWorldStart")]
    internal static class FejdStartup_OnWorldStart_RememberHome
    {
        private static void Postfix(FejdStartup __instance)
        {
            try
            {
                if (__instance.m_startingWorld) ModServices.HomeWorld.Remember(__instance);
            }
            catch (System.Exception ex)
            {
                ModServices.Log.Warning("No se pudieron anotar las opciones del mundo propio: " + ex.Message);
            }
        }
    }
}
