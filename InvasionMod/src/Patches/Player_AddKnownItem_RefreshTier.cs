using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Infrastructure.Valheim;
using System;

namespace InvasionMod.Patches
{
    // Cuando el host conoce un item nuevo y su rango sube, se republica el tope del mundo. Solo en el host.
    [HarmonyPatch(typeof(Player), "AddKnownItem")]
    internal static class Player_AddKnownItem_RefreshTier
    {
        // El rango se lee antes y despues de conocer el item.
        private static void Prefix(Player __instance, out int __state)
        {
            // -1 means "not checked", so Postfix does nothing for other players, for non-hosts, or
            // when the read fails.
            __state = -1;
            try
            {
                if (__instance == Player.m_localPlayer && ModServices.Session.IsHost)
                    __state = ModServices.InvasionTier.ReadTier();
            }
            catch (Exception e)
            {
                ModServices.Log.Error("No se pudo leer el rango antes de conocer un item: " + e);
            }
        }

        private static void Postfix(int __state)
        {
            // A negative state means Prefix did not read a tier.
            if (__state < 0) return;
            try
            {
                int after = ModServices.InvasionTier.ReadTier();
                // Only a rise republishes the cap. The same or a lower tier does nothing.
                if (after > __state)
                {
                    ModServices.Log.Info("El rango del personaje subio a " + TierScale.Name(after) + ": se republica el tope.");
                    ModServices.WorldOpen.Refresh();
                }
            }
            catch (Exception e)
            {
                ModServices.Log.Error("No se pudo revisar el rango al conocer un item: " + e);
            }
        }
    }
}
