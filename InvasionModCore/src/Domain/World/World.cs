namespace InvasionMod.Core.Domain.World
{
    /// <summary>
    /// Which bosses this world has defeated, and recording a new one.
    /// </summary>
    public interface IWorldDefeats
    {
        /// <summary>
        /// Record marks a boss as defeated for this world.
        /// </summary>
        bool IsDefeated(BossProgress boss);
        void Record(BossProgress boss);
    }

    /// <summary>
    /// The world's active modifiers and the keys marked on it.
    /// </summary>
    public interface IWorldModifiers
    {
        bool IsActive(string modifier);
        bool IsMarked(string key);
        void Mark(string key);
    }
}
