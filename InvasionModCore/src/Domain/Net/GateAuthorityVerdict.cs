namespace InvasionMod.Core.Domain.Net
{
    /// <summary>
    /// Whether a gate message can be trusted as coming from the server.
    /// </summary>
    public enum GateAuthorityVerdict
    {
        Accepted,
        /// <summary>A local sink, or a sender that isn't the server's connection.</summary>
        NotFromServer,
        /// <summary>The host already knows his own world's gate.</summary>
        LocalIsHost
    }
}
