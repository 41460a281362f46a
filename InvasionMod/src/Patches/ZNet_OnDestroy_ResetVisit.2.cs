/*
 * Calls ModServices.OnWorldLeft each time the network object's OnDestroy finishes.
 */
using HarmonyLib;
using InvasionMod.Composition;

namespace InvasionMod.Patches;

[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
internal static class ZNet_OnDestroy_ResetVisit
{
    private static void Postfix() => ModServices.OnWorldLeft();
}
