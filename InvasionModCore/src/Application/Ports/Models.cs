namespace InvasionMod.Core.Application.Ports
{
    /// <summary>How far starting the trip home got.</summary>
    public enum HomeStartResult
    {
        /// <summary>
        /// The menu is not in place yet, so the trip home has not started.
        /// </summary>
        MenuNotReady,
        Started,
        NoHomeWorld
    }
}

namespace InvasionMod.Core.Application.UseCases
{
    public enum PvpToggleOutcome
    {
        /// <summary>Sent to the host, who decides.</summary>
        Sent,
        /// <summary>
        /// PvP cannot be changed while an invasion is running.
        /// </summary>
        LockedByInvasion
    }

    /// <summary>
    /// Why the player is being sent back to his own world.
    /// </summary>
    public enum ReturnHomeReason
    {
        InvaderDied,
        KilledHost,
        HostDied,
        Expelled
    }
}
