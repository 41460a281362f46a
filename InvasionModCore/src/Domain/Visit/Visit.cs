namespace InvasionMod.Core.Domain.Visit
{
    /// <summary>
    /// Which role the local player has in the current session.
    /// </summary>
    public enum InvasionCause
    {
        None,
        /// <summary>Travelling elsewhere by invasion; not a visit, not an invasion against us.</summary>
        Travelling,
        Invading,
        BeingInvaded,
        Visiting,
        Hosting
    }

    public interface ISessionContext
    {
        bool IsHost { get; }
        int RemotePeerCount { get; }
        /// <summary>
        /// True while a trip by invasion is under way.
        /// </summary>
        bool TravelPending { get; }
    }
}
