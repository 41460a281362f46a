/*
 * With ForceCommunity on, clears a non-empty string passed as the handshake's second argument
 * before the game handles it, so the world password is still asked for; an empty argument is left
 * alone.
 */
using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Access;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(ZNet), "RPC_ServerHandshake")]
    internal static class ZNet_RPC_ServerHandshake_AlwaysAskPassword
    {
        private static void Prefix(ref string __1)
        {
            if (!ModServices.Settings.ForceCommunity) return;
            if (string.IsNullOrEmpty(__1)) return;

            __1 = string.Empty;
            ModServices.Log.Info("Alguien entra con clave secreta de la plataforma: igual se le pide la clave del mundo.");
        }
    }
}
