/*
 * Gathers the string keys of a world's Steam lobby data in one place, so writing and reading use
 * the same spelling.
 */
namespace InvasionMod.Core.Domain.Discovery
{
    /// <summary>The keys a world publishes in its Steam lobby data.</summary>
    public static class LobbyKeys
    {
        public const string Active = "invasionmod_active";
        public const string Version = "invasionmod_version";
        public const string Tier = "invasionmod_tier";
        /// <summary>
        /// Unlike the other keys, these two carry no invasionmod_ prefix.
        /// </summary>
        public const string GamePassword = "password";
        public const string GameWorldName = "name";
        public const string Password = "invasionmod_password";
        public const string Mods = "invasionmod_mods";
        public const string CreativeUsed = "invasionmod_creative";
    }
}
