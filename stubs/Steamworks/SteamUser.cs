// Stand-in for Steamworks.NET's SteamUser and SteamFriends: the local Steam user is a setting, so
// two processes on one machine are two users. STEAM_STANDIN_ID sets the id and STEAM_STANDIN_NAME
// the persona name; by default both follow the process id.
using System;
using System.Diagnostics;

namespace Steamworks
{
    public static class SteamUser
    {
        private const ulong FirstIndividualId = 76561197960265728UL;

        private static readonly CSteamID Local = new CSteamID(
            ulong.TryParse(Environment.GetEnvironmentVariable("STEAM_STANDIN_ID"), out ulong id) && id != 0
                ? id
                : FirstIndividualId + (ulong)Process.GetCurrentProcess().Id);

        public static CSteamID GetSteamID() => Local;
    }

    public static class SteamFriends
    {
        private static readonly string Local =
            Environment.GetEnvironmentVariable("STEAM_STANDIN_NAME") is string name && name.Length > 0
                ? name
                : "Player" + Process.GetCurrentProcess().Id;

        public static string GetPersonaName() => Local;

        /// <summary>
        /// The local user's name, or the name another user left in a lobby he owns in the shared
        /// lobby folder; an empty string for a user this machine has not seen.
        /// </summary>
        public static string GetFriendPersonaName(CSteamID steamIDFriend) =>
            steamIDFriend == SteamUser.GetSteamID() ? Local : SteamMatchmaking.OwnerName(steamIDFriend) ?? string.Empty;
    }
}
