using System;
using System.Collections.Generic;

namespace InvasionMod.Core.Domain.Mods
{
    /// <summary>
    /// Partidas limpias: solo se permiten InvasionMod y sus dependencias.
    ///
    /// La regla es binaria a proposito: cualquier plugin extra cuenta, aunque
    /// no tenga relacion con el loot.
    ///
    /// Las dependencias de Jotunn se toleran.
    /// </summary>
    public static class ModSetPolicy
    {
        /// <summary>GUIDs permitidos: este mod, Jotunn y sus dependencias.</summary>
        public static readonly IReadOnlyList<string> AllowedGuids = new[]
        {
            "com.null.invasionmod",
            "com.jotunn.jotunn",
            "com.ValheimModding.NewtonsoftJsonDetector",
            "com.ValheimModding.YamlDotNetDetector",
        };

        /// <summary>Huella del conjunto limpio: la del conjunto vacio.</summary>
        public static string CleanFingerprint => ComputeFingerprint(null);

        /// <summary>Motivo para mostrar cuando hay otros mods cargados; null si no
        /// hay ninguno.</summary>
        public static string BlockReason(IReadOnlyList<string> foreignNames)
        {
            // Null or empty means the game is not blocked; callers treat null as permission.
            if (foreignNames == null || foreignNames.Count == 0) return null;
            return "Invasions are disabled while other mods are loaded: " + string.Join(", ", foreignNames)
                + ". Only InvasionMod and Jotunn are allowed.";
        }

        /// <summary>Plugins fuera de la lista permitida con su nombre (o su GUID si
        /// no tiene), ordenados por nombre.</summary>
        public static List<KeyValuePair<string, string>> FindForeign(
            IReadOnlyDictionary<string, string> pluginNames,
            ISet<string> allowed)
        {
            var result = new List<KeyValuePair<string, string>>();
            if (pluginNames == null) return result;

            foreach (var plugin in pluginNames)
            {
                // With a null allowed set, every plugin counts as foreign.
                if (allowed != null && allowed.Contains(plugin.Key)) continue;
                // The GUID stands in for a missing name, so the sort below and the display always
                // have text.
                result.Add(new KeyValuePair<string, string>(plugin.Key, plugin.Value ?? plugin.Key));
            }

            // The sort is by display name ignoring case, for the player. The fingerprint sorts
            // GUIDs separately, by ordinal.
            result.Sort((a, b) => string.Compare(a.Value, b.Value, StringComparison.OrdinalIgnoreCase));
            return result;
        }

        /// <summary>GUIDs de plugins fuera de la lista permitida.</summary>
        public static List<string> ThirdPartyGuids(
            IReadOnlyDictionary<string, string> pluginNames,
            ISet<string> allowed)
        {
            var result = new List<string>();
            if (pluginNames == null) return result;

            foreach (var plugin in pluginNames)
                if (allowed == null || !allowed.Contains(plugin.Key))
                    result.Add(plugin.Key);
            return result;
        }

        /// <summary>Huella del conjunto de mods: GUID ordenado ordinal, unidos con ','
        /// y sin separador final, hasheados igual que
        /// <see cref="ModFingerprint.Fingerprint"/>. Sin GUIDs es la huella del
        /// conjunto vacio y no null.</summary>
        public static string ComputeFingerprint(IReadOnlyCollection<string> thirdPartyGuids)
        {
            // Both null and empty hash the empty string, so CleanFingerprint equals the result for
            // a machine with no other mods.
            if (thirdPartyGuids == null || thirdPartyGuids.Count == 0)
                return Fnv1a(string.Empty);

            var ordered = new List<string>(thirdPartyGuids);
            ordered.Sort(StringComparer.Ordinal);
            // Joined with commas and no trailing separator, so it produces the same text, and the
            // same hash, as ModFingerprint.Compute.
            return Fnv1a(string.Join(",", ordered));
        }

        /// <summary>La misma cuenta que <see cref="ModFingerprint.Fingerprint"/>.</summary>
        private static string Fnv1a(string value)
        {
            unchecked
            {
                uint hash = 2166136261u;
                for (var i = 0; i < value.Length; i++)
                {
                    hash ^= value[i];
                    hash *= 16777619u;
                }
                return hash.ToString("x8");
            }
        }

        /// <summary>
        /// Case-insensitive, so a GUID listed with different casing still counts as allowed.
        /// </summary>
        public static HashSet<string> BuildAllowed() =>
            new HashSet<string>(AllowedGuids, StringComparer.OrdinalIgnoreCase);
    }
}
