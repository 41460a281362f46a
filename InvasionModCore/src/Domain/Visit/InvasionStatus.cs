namespace InvasionMod.Core.Domain.Visit
{
    /// <summary>
    /// Where the invasion stands for the local player, in one value: why it is happening, whether
    /// it forces PvP, and what it forbids. Evaluate decides; callers only read.
    /// </summary>
    public sealed class InvasionStatus
    {
        private InvasionStatus(InvasionCause cause, string blockReason, string panelBlockReason)
        {
            Cause = cause;
            BlockReason = blockReason;
            PanelBlockReason = panelBlockReason;
        }

        public static InvasionStatus Idle { get; } = new InvasionStatus(InvasionCause.None, null, null);

        public InvasionCause Cause { get; }

        /// <summary>A trip or an invasion, in either direction, is under way.</summary>
        public bool InProgress =>
            Cause == InvasionCause.Travelling || Cause == InvasionCause.Invading || Cause == InvasionCause.BeingInvaded;

        /// <summary>Only a running invasion forces PvP: the invader's and his host's.</summary>
        public bool ForcesPvp => Cause == InvasionCause.Invading || Cause == InvasionCause.BeingInvaded;

        /// <summary>Why joining or invading another world is refused now, or null.</summary>
        public string BlockReason { get; }

        /// <summary>
        /// Why the search panel may not open now, or null. A host with guests may open it (it
        /// holds the button that opens his world) but may not leave them to join another.
        /// </summary>
        public string PanelBlockReason { get; }

        /// <summary>
        /// The first matching cause wins: a trip, then invading, then being invaded (the host with
        /// invaders, or a guest told so by the host), then visiting, then hosting guests.
        /// </summary>
        public static InvasionStatus Evaluate(VisitSession session, ISessionContext context)
        {
            if (session == null || context == null)
            {
                return Idle;
            }

            if (context.TravelPending)
            {
                return Blocked(InvasionCause.Travelling, "A trip to another world is already under way.");
            }

            if (!context.IsHost && session.InForeignWorld && session.IsInvader)
            {
                return Blocked(InvasionCause.Invading, "You are invading another world.");
            }

            if ((context.IsHost && session.InvaderCount > 0) || (!context.IsHost && session.WorldInvaded))
            {
                return Blocked(InvasionCause.BeingInvaded, "This world is being invaded.");
            }

            if (session.InForeignWorld)
            {
                return Blocked(InvasionCause.Visiting, "You are in another player's world.");
            }

            if (context.IsHost && context.RemotePeerCount > 0)
            {
                return new InvasionStatus(InvasionCause.Hosting,
                    "Other players are in your world: leaving it would close it for them.", null);
            }

            return Idle;
        }

        private static InvasionStatus Blocked(InvasionCause cause, string reason)
        {
            return new InvasionStatus(cause, reason, reason);
        }
    }
}
