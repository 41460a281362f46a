/*
 * Keeps the local player's equipment on death. The prefix on Player.CreateTombStone raises a
 * static flag when ReturnHome says equipment is kept, and while the flag is up,
 * Humanoid.UnequipAllItems is skipped for the local player only. The finalizer clears the flag
 * even when CreateTombStone throws, then passes on the same exception.
 */
using HarmonyLib;
using InvasionMod.Composition;
using System;

namespace InvasionMod.Patches
{
    // Mientras se crea la tumba del jugador local, si conserva el equipo, se impide que se desequipe todo.
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class Player_CreateTombStone_KeepEquipment
    {
        internal static bool Active;

        private static void Prefix(Player __instance)
        {
            // If the decision throws, the flag stays false, so the death unequips as usual.
            try { Active = __instance == Player.m_localPlayer && ModServices.ReturnHome.KeepsEquipmentOnDeath; }
            catch (Exception e)
            {
                Active = false;
                ModServices.Log.Error("DeathPatches: no se pudo decidir si el invasor conserva el equipo: " + e);
            }
        }

        private static Exception Finalizer(Exception __exception)
        {
            Active = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
    internal static class Humanoid_UnequipAllItems_KeepEquipment
    {
        private static bool Prefix(Humanoid __instance)
        {
            return !Player_CreateTombStone_KeepEquipment.Active || __instance != Player.m_localPlayer;
        }
    }
}
