/*
 * Publishes the mod's lobby data right after the game creates its Steam lobby, and only when
 * creation reported no IO error.
 */
using HarmonyLib;
using InvasionMod.Composition;
using Steamworks;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(ZSteamMatchmaking), "OnLobbyCreated")]
    internal static class ZSteamMatchmaking_OnLobbyCreated_PublishData
    {
        private static void Postfix(LobbyCreated_t data, bool ioError)
        {
            if (!ioError) ModServices.LobbyPublisher.Publish();
        }
    }
}
