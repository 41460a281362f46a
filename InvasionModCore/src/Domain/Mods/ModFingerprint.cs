using System;
using System.Collections.Generic;
using System.Text;

namespace InvasionMod.Core.Domain.Mods
{
    /// <summary>
    /// Huella del conjunto de mods de un mundo: los GUID fuera de InvasionMod
    /// y Jotunn se ordenan en ordinal y se hashean.
    /// </summary>
    public static class ModFingerprint
    {
        /// <summary>Recibe los GUID ya filtrados (sin InvasionMod ni Jotunn);
        /// sin ninguno devuelve el hash del conjunto vacio.</summary>
        public static string Compute(IEnumerable<string> thirdPartyGuids)
        {
            // A null input gives the same hash as an empty set, which is what the clean set of
            // mods is compared against.
            if (thirdPartyGuids == null) return Fingerprint(string.Empty);

            var ordered = new List<string>(thirdPartyGuids);
            // Ordinal sorting makes the hash independent of plugin load order and of the machine's
            // culture.
            ordered.Sort(StringComparer.Ordinal);

            var joined = new StringBuilder();
            for (var i = 0; i < ordered.Count; i++)
            {
                if (i > 0) joined.Append(',');
                // A null GUID adds nothing between its commas, so the list still changes the hash
                // through the separator.
                joined.Append(ordered[i] ?? string.Empty);
            }

            return Fingerprint(joined.ToString());
        }

        /// <summary>
        /// FNV-1a de 32 bits sobre los UTF-16 code units, en hex: el mismo
        /// texto da el mismo resultado en cualquier equipo y sesion.
        /// </summary>
        public static string Fingerprint(string value)
        {
            unchecked
            {
                // The FNV-1a offset basis and prime. They must stay equal to the ones in
                // ModSetPolicy, or the two fingerprints will differ for the same set of mods.
                uint hash = 2166136261u;
                for (var i = 0; i < value.Length; i++)
                {
                    hash ^= value[i];
                    hash *= 16777619u;
                }
                // Always 8 lowercase hex digits, with leading zeros kept, so fingerprints compare
                // as plain ordinal strings.
                return hash.ToString("x8");
            }
        }

        /// <summary>
        /// Resume la diferencia para mostrarla al jugador, o null si los
        /// conjuntos coinciden.
        /// </summary>
        public static string Describe(IReadOnlyCollection<string> hostGuids, IReadOnlyCollection<string> localGuids)
        {
            var onlyHost = Except(hostGuids, localGuids);
            var onlyLocal = Except(localGuids, hostGuids);

            var parts = new List<string>(2);
            if (onlyHost.Count > 0)
                parts.Add($"only the host has: {string.Join(", ", onlyHost)}");
            if (onlyLocal.Count > 0)
                parts.Add($"only you have: {string.Join(", ", onlyLocal)}");

            // Returns null when both sides list the same GUIDs, even if the case differs, because
            // Except ignores case.
            return parts.Count == 0 ? null : string.Join(" / ", parts);
        }

        /// <summary>GUIDs de source que no estan en other, sin distinguir
        /// mayusculas, en orden ordinal.</summary>
        private static List<string> Except(IReadOnlyCollection<string> source, IReadOnlyCollection<string> other)
        {
            var result = new List<string>();
            if (source == null) return result;

            // Case-insensitive here, while the fingerprint is case-sensitive. GUIDs differing only
            // in case can produce different fingerprints yet no listed difference.
            var otherSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (other != null)
                foreach (var guid in other)
                    if (guid != null) otherSet.Add(guid);

            foreach (var guid in source)
                if (guid != null && !otherSet.Contains(guid)) result.Add(guid);

            result.Sort(StringComparer.Ordinal);
            return result;
        }
    }
}
