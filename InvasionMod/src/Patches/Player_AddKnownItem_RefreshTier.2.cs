using System;
using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Tiers;
using UnityEngine;

namespace InvasionMod.Patches;

// The set of known items is the whole character, not a per-world flag: the tier
// derives from it, so a newly known item may raise it.
[HarmonyPatch(typeof(Player), nameof(Player.AddKnownItem))]
internal static class Player_AddKnownItem_RefreshTier
{
    private static void Prefix(Player __instance, out int __state)
    {
        // -1 tells the postfix to do nothing: not the local player, not the host, or the read
        // failed.
        __state = -1;

        try
        {
            // Only the host publishes the cap, so only the host measures the tier.
            if (__instance == Player.m_localPlayer && ModServices.Session.IsHost)
                __state = ModServices.InvasionTier.ReadTier();
        }
        catch (Exception e)
        {
            ModServices.Log.Error(
                "No se pudo leer el rango antes de conocer un item: " + e);
        }
    }

    private static void Postfix(int __state)
    {
        // The postfix compares the tier with its value before the item became known; it only acts
        // when that value was read.
        if (__state < 0) return;

        try
        {
            int now = ModServices.InvasionTier.ReadTier();
            // Only a rise republishes the cap; an equal or lower tier leaves it as it is.
            if (now > __state)
            {
                ModServices.Log.Info(
                    $"El rango del personaje subio a {TierScale.Name(now)}: se republica el tope.");
                ModServices.WorldOpen.Refresh();
            }
        }
        catch (Exception e)
        {
            ModServices.Log.Error(
                "No se pudo revisar el rango al conocer un item: " + e);
        }
    }
}
