// Is a search result entering on purpose, decided in code: version, mods, item filter and world tier. One rule, and every reason why a search result cannot be entered is worded the same here.

using System;
using InvasionMod.Core.Domain.Mods;

namespace InvasionMod.Core.Domain.Discovery
{
    /// <summary>
    /// Evaluate runs its checks in a fixed order and returns the first that fails: no data,
    /// version, creative use, then mods. Only one reason reaches the player, so reordering the
    /// checks changes which one a world shows.
    /// </summary>
    public static class LobbyCompatibilityPolicy
    {
        public static LobbyCompatibility Evaluate(
            LobbyDescriptor lobby,
            string localVersion,
            string localFingerprint,
            string modsMismatchDetail)
        {
            if (lobby == null)
            {
                return LobbyCompatibility.Blocked("the world returned no data.");
            }

            // CheckVersion and CheckMods return null to mean "passed"; anything else is the final
            // verdict.
            LobbyCompatibility version = CheckVersion(lobby, localVersion);
            if (version != null)
            {
                return version;
            }

            // Creative use blocks the world even when version and mods match, and it is checked
            // before the mods.
            if (lobby.CreativeUsed)
            {
                return LobbyCompatibility.Blocked("used hammer or creative mode (free building or crafting).");
            }

            LobbyCompatibility mods = CheckMods(lobby, localFingerprint, modsMismatchDetail);
            // Ok is a single shared instance with a null Reason.
            return mods ?? LobbyCompatibility.Ok;
        }

        // The version is part of how the filter works, not only a prettier name: two builds of the mod can gate items differently and disagree about which worlds are reachable.
        private static LobbyCompatibility CheckVersion(LobbyDescriptor lobby, string localVersion)
        {
            ModVersion theirs;
            // An unreadable or missing host version blocks the world rather than being treated as
            // a match.
            if (!ModVersion.TryParse(lobby.OwnerVersion, out theirs))
            {
                return LobbyCompatibility.Blocked("The host does not report its mod version, so there is no way to know whether the progression filter will work.");
            }

            ModVersion mine;
            if (!ModVersion.TryParse(localVersion, out mine))
            {
                return LobbyCompatibility.Blocked("The version of this mod cannot be read.");
            }

            // Only the minor version has to agree. Builds that differ in less than that are still
            // compared as equal.
            if (theirs.IsSameMinorAs(mine))
            {
                return null;
            }

            return LobbyCompatibility.Blocked(
                "has version " + theirs.ToString() + " of the mod and you have " +
                mine.ToString() + ". With different versions the progression filter " +
                "does not work the same on both sides.");
        }

        private static LobbyCompatibility CheckMods(LobbyDescriptor lobby, string localFingerprint, string modsMismatchDetail)
        {
            if (string.IsNullOrEmpty(lobby.ModsFingerprint))
            {
                return LobbyCompatibility.Blocked("The host did not publish its set of mods.");
            }

            if (string.IsNullOrEmpty(localFingerprint))
            {
                return LobbyCompatibility.Blocked("The set of mods of this machine cannot be read.");
            }

            // The fingerprints must match exactly, including case. Any other difference falls
            // through to Blocked.
            if (string.Equals(lobby.ModsFingerprint, localFingerprint, StringComparison.Ordinal))
            {
                return null;
            }

            // A readable detail from the caller replaces the raw fingerprints in the message. Raw
            // fingerprints are shown only when no detail was given.
            return LobbyCompatibility.Blocked(
                string.IsNullOrEmpty(modsMismatchDetail)
                    ? "has a different set of mods than yours (its fingerprint is " +
                      lobby.ModsFingerprint + " and yours is " + localFingerprint + ")."
                    : "different mods (" + modsMismatchDetail + ")");
        }
    }
}
