using System;
using InvasionMod.Core.Domain.Mods;

namespace InvasionMod.Core.Domain.Discovery
{
    /// <summary>
    /// Lo que se puede decir de un mundo publico a partir de los metadatos de
    /// su lobby. Este tipo se construye fuera de la API de Steam.
    /// </summary>
    public sealed class LobbyDescriptor
    {
        public ulong LobbyId { get; set; }

        public ulong OwnerId { get; set; }

        /// <summary>Nombre del lobby tal como lo entrega Steam.</summary>
        public string Label { get; set; }

        public string WorldName { get; set; }

        public bool NeedsPassword { get; set; }

        /// <summary>Clave del mundo publicada en el lobby; puede faltar.
        /// <see cref="NeedsPassword"/> es la fuente de verdad.</summary>
        public string WorldPassword { get; set; }

        /// <summary>
        /// -1 means the lobby gave no rank; TierGap treats values outside the scale as unknown.
        /// </summary>
        public int Tier { get; set; } = -1;

        public string TierText { get; set; }

        public string OwnerName { get; set; }

        public string OwnerVersion { get; set; }

        public string ModsFingerprint { get; set; }

        public bool CreativeUsed { get; set; }
    }

    /// <summary>
    /// Veredicto sobre un mundo publico, antes de tocar la red. Reason queda
    /// listo para mostrarse tal cual en la lista.
    /// </summary>
    public sealed class LobbyCompatibility
    {
        private LobbyCompatibility(bool compatible, string reason)
        {
            Compatible = compatible;
            Reason = reason;
        }

        public bool Compatible { get; }

        public string Reason { get; }

        public static LobbyCompatibility Blocked(string reason) => new LobbyCompatibility(false, reason);

        public static readonly LobbyCompatibility Ok = new LobbyCompatibility(true, null);
    }

    public static class LobbyCompatibilityPolicy
    {
        /// <summary>
        /// Compara la version de la mod, el uso de modo creativo y la huella de
        /// mods. Si las huellas difieren, el detalle de los GUIDs lo da el
        /// llamador.
        /// </summary>
        public static LobbyCompatibility Evaluate(LobbyDescriptor lobby, string localVersion,
            string localFingerprint, string modsMismatchDetail)
        {
            // Order matters: version first, then creative mode, then mods, so a version mismatch
            // is reported before anything else.
            if (lobby == null) return LobbyCompatibility.Blocked("the world returned no data.");

            var versionRefusal = CheckVersion(lobby, localVersion);
            if (versionRefusal != null) return versionRefusal;

            if (lobby.CreativeUsed)
                return LobbyCompatibility.Blocked("used hammer or creative mode (free building or crafting).");

            return CheckMods(lobby, localFingerprint, modsMismatchDetail) ?? LobbyCompatibility.Ok;
        }

        private static LobbyCompatibility CheckVersion(LobbyDescriptor lobby, string localVersion)
        {
            // A missing or unreadable owner version blocks the world, because the filter's
            // behavior cannot be assumed.
            if (!ModVersion.TryParse(lobby.OwnerVersion, out var owner))
                return LobbyCompatibility.Blocked("The host does not report its mod version, so there is no way to know whether the progression filter will work.");

            if (!ModVersion.TryParse(localVersion, out var own))
                return LobbyCompatibility.Blocked("The version of this mod cannot be read.");

            // Only major and minor are compared, matching the check the host runs on visitors.
            return owner.IsSameMinorAs(own)
                ? null
                : LobbyCompatibility.Blocked($"has version {owner} of the mod and you have {own}. With different versions the progression filter does not work the same on both sides.");
        }

        private static LobbyCompatibility CheckMods(LobbyDescriptor lobby, string localFingerprint, string modsMismatchDetail)
        {
            // An unpublished fingerprint blocks the world rather than being read as a clean set.
            if (string.IsNullOrEmpty(lobby.ModsFingerprint))
                return LobbyCompatibility.Blocked("The host did not publish its set of mods.");
            if (string.IsNullOrEmpty(localFingerprint))
                return LobbyCompatibility.Blocked("The set of mods of this machine cannot be read.");
            // Ordinal comparison. Fingerprints are lowercase hex, so equal sets give equal
            // strings.
            if (string.Equals(lobby.ModsFingerprint, localFingerprint, StringComparison.Ordinal))
                return null;

            // The caller's GUID detail takes precedence; the raw hashes are shown only when no
            // detail is given.
            var detail = string.IsNullOrEmpty(modsMismatchDetail)
                ? $"has a different set of mods than yours (its fingerprint is {lobby.ModsFingerprint} and yours is {localFingerprint})."
                : $"different mods ({modsMismatchDetail})";
            return LobbyCompatibility.Blocked(detail);
        }
    }

    /// <summary>Fila que se muestra en la lista de mundos.</summary>
    public sealed class WorldListing
    {
        public WorldListing(LobbyDescriptor lobby, LobbyCompatibility compatibility)
        {
            // Neither lobby nor compatibility is checked for null; both must be present.
            LobbyId = lobby.LobbyId;
            OwnerId = lobby.OwnerId;
            WorldName = lobby.WorldName;
            TierText = lobby.TierText;
            Tier = lobby.Tier;
            // Owner name and version become empty strings so the label and display code need not
            // handle null.
            OwnerName = lobby.OwnerName ?? string.Empty;
            OwnerVersion = lobby.OwnerVersion ?? string.Empty;
            NeedsPassword = lobby.NeedsPassword;
            WorldPassword = lobby.WorldPassword;
            Compatible = compatibility.Compatible;
            Reason = compatibility.Reason;
        }

        public ulong LobbyId { get; }

        public ulong OwnerId { get; }

        public string WorldName { get; }

        public string TierText { get; }

        public int Tier { get; }

        public string OwnerName { get; }

        public string OwnerVersion { get; }

        public bool NeedsPassword { get; }

        public string WorldPassword { get; }

        public bool Compatible { get; }

        public string Reason { get; }

        /// <summary>
        /// Nombre del mundo con su rango y, si se conoce, el nombre del dueño.
        /// </summary>
        public string Label
        {
            get
            {
                var label = $"{WorldName}  [{TierText}]";
                // The owner is appended only when known. Otherwise the label ends with the rank.
                return string.IsNullOrEmpty(OwnerName) ? label : $"{label}  -  {OwnerName}";
            }
        }
    }
}
