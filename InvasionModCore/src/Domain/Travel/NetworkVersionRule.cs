namespace InvasionMod.Core.Domain.Travel
{
    /// <summary>
    /// The game lets a client in only with the host's exact network version, so the trip is refused
    /// before leaving home rather than at the host's door.
    /// </summary>
    public static class NetworkVersionRule
    {
        /// <summary>Null when the versions match; else why not.</summary>
        public static string Mismatch(int hostVersion, int localVersion)
        {
            if (hostVersion == localVersion)
            {
                return null;
            }

            return hostVersion > localVersion
                ? "the host has a newer version of the game"
                : "the host has an older version of the game";
        }
    }
}
