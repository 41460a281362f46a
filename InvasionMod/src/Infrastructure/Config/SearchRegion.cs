namespace InvasionMod.Infrastructure.Config;

/// <summary>
/// Which regions a listed Invasion may come from.
/// </summary>
public enum SearchRegion
{
    /// <summary>Any region.</summary>
    Worldwide = 0,

    /// <summary>Nearby regions only.</summary>
    Nearby = 1,
}
