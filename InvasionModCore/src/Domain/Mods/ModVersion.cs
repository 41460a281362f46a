using System;
using System.Globalization;

namespace InvasionMod.Core.Domain.Mods
{
    /// <summary>
    /// Version de la mod como se ve al jugador: 0.2.3, 1.0.0 o 2.1.5-c.
    /// La compatibilidad solo mira mayor y menor.
    /// </summary>
    public readonly struct ModVersion : IComparable<ModVersion>, IEquatable<ModVersion>
    {
        public ModVersion(int major, int minor, string patch)
        {
            Major = major;
            Minor = minor;
            Patch = patch ?? string.Empty;
        }

        public int Major { get; }

        public int Minor { get; }

        public string Patch { get; }

        /// <summary>
        /// Separadores de pre-release y build metadata (0.2.3-dirty, 0.2.3+abc).
        /// Nada de eso entra en la compatibilidad.
        /// </summary>
        private static readonly char[] SuffixMarkers = { '-', '+' };

        /// <summary>Rechaza la cadena vacia, mas de cuatro componentes y un mayor o
        /// menor no numerico; <paramref name="version"/> queda en el cero por
        /// defecto. Un solo numero vale como menor 0.</summary>
        public static bool TryParse(string value, out ModVersion version)
        {
            version = default;
            if (string.IsNullOrEmpty(value)) return false;

            var trimmed = value.Trim();
            if (trimmed.Length == 0) return false;

            // Anything from the first '-' or '+' onward is dropped before splitting: 2.1.5-c
            // parses as 2.1 with patch 5.
            var suffix = trimmed.IndexOfAny(SuffixMarkers);
            if (suffix >= 0) trimmed = trimmed.Substring(0, suffix);

            var parts = trimmed.Split('.');
            // More than four dot-separated parts is rejected.
            if (parts.Length == 0 || parts.Length > 4) return false;

            if (!TryNumber(parts[0], out var major)) return false;

            var minor = 0;
            // A lone major number such as "1" parses as 1.0. A non-numeric minor rejects the whole
            // string.
            if (parts.Length > 1 && !TryNumber(parts[1], out minor)) return false;

            // Parts after the minor are kept as text and never compared, so "3.x" is accepted as a
            // patch.
            var patch = parts.Length > 2 ? string.Join(".", parts, 2, parts.Length - 2) : string.Empty;

            version = new ModVersion(major, minor, patch);
            return true;
        }

        private static bool TryNumber(string value, out int number)
        {
            // Uses the invariant culture so parsing does not depend on the player's locale. A
            // leading sign is accepted.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>Dos mods de la misma rama se consideran compatibles aunque
        /// difieran en parche.</summary>
        public bool IsSameMinorAs(ModVersion other)
        {
            return Major == other.Major && Minor == other.Minor;
        }

        public int CompareTo(ModVersion other)
        {
            var majorComparison = Major.CompareTo(other.Major);
            if (majorComparison != 0) return majorComparison;
            // Patch is ignored, so 1.2.3 and 1.2.9 compare as equal.
            return Minor.CompareTo(other.Minor);
        }

        /// <summary>
        /// Equality follows CompareTo, ignoring Patch. The hash also uses only major and minor,
        /// which keeps the two consistent.
        /// </summary>
        public bool Equals(ModVersion other) => CompareTo(other) == 0;

        public override bool Equals(object obj) => obj is ModVersion version && Equals(version);

        public override int GetHashCode() => Major * 397 ^ Minor;

        public override string ToString()
        {
            return Patch.Length == 0 ? $"{Major}.{Minor}" : $"{Major}.{Minor}.{Patch}";
        }
    }
}
