/*
 * Turns any request to change PvP into enabling it while the status provider reports PvP as
 * forced; otherwise the requested value passes through.
 */
using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Access;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(Player), "SetPVP")]
    internal static class Player_SetPVP_WhenForced
    {
        private static void Prefix(ref bool enabled)
        {
            if (ModServices.StatusProvider.IsPvpForced) enabled = true;
        }
    }
}
