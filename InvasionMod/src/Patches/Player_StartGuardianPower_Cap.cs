/*
 * Blocks starting or activating the local player's guardian power when StatCaps does not allow it,
 * and reports failure to the caller. Only the start path notifies the player, and it lets an empty
 * power name through, while the activate path checks the name as it is.
 */
using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Caps;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(Player), "StartGuardianPower")]
    internal static class Player_StartGuardianPower_Cap
    {
        private static bool Prefix(Player __instance, ref bool __result)
        {
            if (__instance != Player.m_localPlayer) return true;

            string power = __instance.GetGuardianPowerName();
            if (string.IsNullOrEmpty(power) || ModServices.StatCaps.CanUseGuardianPower(power)) return true;

            ModServices.StatCaps.NotifyPowerBlocked(power);
            // False tells the caller the power did not start, and returning false skips the game's
            // method.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
    internal static class Player_ActivateGuardianPower_Cap
    {
        private static bool Prefix(Player __instance, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || ModServices.StatCaps.CanUseGuardianPower(__instance.GetGuardianPowerName())) return true;

            __result = false;
            return false;
        }
    }
}
