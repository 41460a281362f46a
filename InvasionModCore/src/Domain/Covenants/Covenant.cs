namespace InvasionMod.Core.Domain.Covenants
{
    /// <summary>
    /// The pact a character follows. The numbers are saved in the character and packed into the
    /// plate badge (CovenantBadge.Code), so they must not change.
    /// </summary>
    public enum Covenant
    {
        None = 0,
        Red = 1,
        Blue = 2
    }

    /// <summary>
    /// A duty done. Red earns for imposing defeat on the host, which is slaying him; Blue for
    /// slaying an invader.
    /// </summary>
    public enum CovenantDeed
    {
        SlewHost,
        SlewInvader
    }
}
