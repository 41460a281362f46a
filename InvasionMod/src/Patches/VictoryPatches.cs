/*
 * Two Harmony prefixes block the local player from starting an attack or looting a tombstone while
 * ReturnHome.IsProtected holds, setting the result to false and skipping the original. Other
 * humanoids are never affected. On an exception the error is logged and the original runs.
 */
using System;
using HarmonyLib;
using InvasionMod.Composition;

namespace InvasionMod.Patches
{
    /// <summary>Mientras dura la proteccion de vuelta a casa, el jugador local no ataca.</summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class Humanoid_StartAttack_ProtectReturning
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            try
            {
                if (__instance == Player.m_localPlayer && ModServices.ReturnHome.IsProtected)
                {
                    // Callers of StartAttack see false, as if the attack did not start.
                    __result = false;
                    return false;
                }
            }
            catch (Exception ex)
            {
                ModServices.Log.Error("VictoryPatches: no se pudo revisar el ataque del invasor: " + ex);
            }
            return true;
        }
    }

    /// <summary>Mientras dura la proteccion de vuelta a casa, el jugador local no saquea tumbas.</summary>
    [HarmonyPatch(typeof(TombStone), "Interact")]
    internal static class TombStone_Interact_ProtectReturning
    {
        private static bool Prefix(Humanoid character, ref bool __result)
        {
            try
            {
                if (character == Player.m_localPlayer && ModServices.ReturnHome.IsProtected)
                {
                    // The refusal is shown in the center of the screen, unlike the silent attack
                    // block.
                    character.Message(MessageHud.MessageType.Center, "The invasion is over: you cannot loot tombstones.", 0, null, false);
                    __result = false;
                    return false;
                }
            }
            catch (Exception ex)
            {
                ModServices.Log.Error("VictoryPatches: no se pudo revisar la tumba: " + ex);
            }
            // Reached when not protected or after an error, letting the original run.
            return true;
        }
    }
}
