/*
 * Two visual hooks: SetEnv gets the invaded world's environment blended into the requested one,
 * and a death handler leaves ashes for an invader or for the host's character during an active
 * invasion.
 */
using System;
using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Infrastructure.Fx;
using InvasionMod.Infrastructure.Net;
using InvasionMod.Infrastructure.Valheim;

namespace InvasionMod.Patches
{
    /// <summary>El ambiente del mundo invadido se mezcla con el que pide el juego.</summary>
    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    internal static class EnvMan_SetEnv_InvadedWorld
    {
        private static void Prefix(EnvMan __instance, ref EnvSetup env)
        {
            // env is passed by reference, so SetEnv goes on with the blended setup.
            env = ModServices.Invaded.Blend(__instance, env);
        }
    }

    /// <summary>Cenizas donde muere el invasor, o el anfitrion durante una invasion.</summary>
    [HarmonyPatch(typeof(Player), "RPC_OnDeath")]
    internal static class Player_RPC_OnDeath_Ashes
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                if (InvaderTag.IsInvader(__instance) || IsHostInInvasion(__instance))
                {
                    // Ashes fall at the position the player has when the death RPC runs.
                    WorldFx.Ashes(__instance.transform.position);
                }
            }
            catch (Exception ex)
            {
                ModServices.Log.Error("VisualPatches: no salieron las cenizas: " + ex);
            }
        }

        private static bool IsHostInInvasion(Player player)
        {
            // The host's character is recognized by its owner equal to ServerPeerId, and only
            // while an invasion is active.
            return ModServices.StatusProvider.InvasionActive
                && player.GetOwner() == InvasionModNet.ServerPeerId;
        }
    }
}
