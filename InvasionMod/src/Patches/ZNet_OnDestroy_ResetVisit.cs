using HarmonyLib;
using InvasionMod.Composition;

namespace InvasionMod.Patches
{
    // Al destruirse ZNet, al salir del mundo, se reinicia el estado de la visita.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
    internal static class ZNet_OnDestroy_ResetVisit
    {
        private static void Postfix()
        {
            // This runs after ZNet is destroyed, so the next world starts with the visit state
            // reset.
            ModServices.OnWorldLeft();
        }
    }
}
