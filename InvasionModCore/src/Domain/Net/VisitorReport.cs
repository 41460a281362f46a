using System;
using InvasionMod.Core.Domain.Mods;
using InvasionMod.Core.Domain.Tiers;

namespace InvasionMod.Core.Domain.Net
{
    /// <summary>
    /// Lo que un cliente le comunica al host sobre su propia configuracion.
    ///
    /// El cliente es quien aplica la restriccion, asi que es el unico que
    /// puede confirmar que el filtro quedo activo.
    /// </summary>
    public sealed class VisitorReport
    {
        public VisitorReport(string modVersion, string modsFingerprint, int appliedTier, int highestItemTier)
        {
            // Nulls become empty strings, so the version and fingerprint checks fail with a reason
            // instead of throwing.
            ModVersion = modVersion ?? string.Empty;
            ModsFingerprint = modsFingerprint ?? string.Empty;
            AppliedTier = appliedTier;
            HighestItemTier = highestItemTier;
        }

        public string ModVersion { get; }

        /// <summary>Huella de los mods de la maquina, en texto.</summary>
        public string ModsFingerprint { get; }

        /// <summary>Tope que el cliente aplico.</summary>
        public int AppliedTier { get; }

        /// <summary>Item mas alto que tiene en su personaje al conectarse: si
        /// supera AppliedTier el filtro no lo atrapo.</summary>
        public int HighestItemTier { get; }
    }

    /// <summary>
    /// Compara lo que informa un cliente con lo que conoce el host. Pura.
    /// </summary>
    public static class VisitorVerification
    {
        /// <summary>Mensaje del aviso de "sin respuesta": el cliente no llego a
        /// confirmar el tope.</summary>
        public static string ExplainTimeout(float seconds)
        {
            // Seconds are truncated toward zero for display: 9.9 is shown as 9.
            return $"your mod did not confirm the cap to the host within {(int)seconds} s. " +
                   "It may not be working: check the BepInEx log";
        }

        /// <summary>Devuelve el motivo del fallo o null si todo coincide.</summary>
        public static string Check(VisitorReport report, string hostVersion, string expectedFingerprint, int worldTier)
        {
            return Evaluate(report, hostVersion, expectedFingerprint, worldTier, true, forVisitor: false);
        }

        /// <summary>
        /// As <see cref="Check(VisitorReport, string, string, int)"/>; a visitor who is no invader
        /// (a friend of the host) has no cap, so only his version and mods are checked.
        /// </summary>
        public static string Check(VisitorReport report, string hostVersion, string expectedFingerprint, int worldTier, bool isInvader)
        {
            return Evaluate(report, hostVersion, expectedFingerprint, worldTier, isInvader, forVisitor: false);
        }

        /// <summary>Igual que <see cref="Check"/>, pero le habla al jugador y
        /// no al host.</summary>
        public static string Explain(VisitorReport report, string hostVersion, string expectedFingerprint, int worldTier)
        {
            return Evaluate(report, hostVersion, expectedFingerprint, worldTier, true, forVisitor: true);
        }

        /// <summary>The player's wording of the five-argument Check.</summary>
        public static string Explain(VisitorReport report, string hostVersion, string expectedFingerprint, int worldTier, bool isInvader)
        {
            return Evaluate(report, hostVersion, expectedFingerprint, worldTier, isInvader, forVisitor: true);
        }

        /// <summary>Cierto cuando la huella del informe coincide con la
        /// esperada.</summary>
        public static bool HasAllowedMods(VisitorReport report, string expectedFingerprint)
        {
            // An empty fingerprint never matches, even if the expected value is also empty, so a
            // report without a fingerprint always fails.
            return report != null
                   && !string.IsNullOrEmpty(report.ModsFingerprint)
                   && string.Equals(report.ModsFingerprint, expectedFingerprint, StringComparison.Ordinal);
        }

        private static string Evaluate(VisitorReport report, string hostVersion,
                                       string expectedFingerprint, int worldTier, bool isInvader, bool forVisitor)
        {
            // The checks run in a fixed order and only the first failing reason is returned, so
            // the player is given one thing to fix at a time.
            if (report == null)
                return forVisitor ? "your mod did not send the cap confirmation to the host" : "did not send the report";

            // An unreadable version on either side counts as a mismatch. Only major and minor must
            // agree: 0.2.1 and 0.2.9 pass, 0.3.0 does not.
            if (!ModVersion.TryParse(report.ModVersion, out var visitorVersion)
                || !ModVersion.TryParse(hostVersion, out var parsedHostVersion)
                || !visitorVersion.IsSameMinorAs(parsedHostVersion))
            {
                return forVisitor
                    ? $"you have version {report.ModVersion} of the mod and the host has {hostVersion}. Install the same version"
                    : $"has version {report.ModVersion} of the mod and the host has {hostVersion}";
            }

            if (!HasAllowedMods(report, expectedFingerprint))
            {
                var fingerprint = report.ModsFingerprint;
                return forVisitor
                    ? $"you have other mods loaded besides InvasionMod and Jotunn (fingerprint {fingerprint}). Remove them to join"
                    : $"has other mods loaded besides InvasionMod and Jotunn (fingerprint {fingerprint})";
            }

            if (!isInvader)
                return null;

            // A client claiming a cap looser than the world tier is refused even when its items
            // are within the world tier.
            if (report.AppliedTier > worldTier)
                return forVisitor
                    ? $"your mod applied the cap {TierScale.Name(report.AppliedTier)} and this world is {TierScale.Name(worldTier)}"
                    : $"claims the cap {TierScale.Name(report.AppliedTier)} and the world is {TierScale.Name(worldTier)}";

            // Compared against the cap the client applied, not the world tier. The check above has
            // already held AppliedTier at or below the world tier.
            if (report.HighestItemTier > report.AppliedTier)
                return forVisitor
                    ? $"you still have an item of rank {TierScale.Name(report.HighestItemTier)} and this world allows up to {TierScale.Name(report.AppliedTier)}: the filter could not set it aside"
                    : $"still has an item of rank {TierScale.Name(report.HighestItemTier)} with the cap {TierScale.Name(report.AppliedTier)}: the filter was not applied";

            return null;
        }
    }
}
