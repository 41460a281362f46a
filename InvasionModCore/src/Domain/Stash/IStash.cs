using System.Collections.Generic;

namespace InvasionMod.Core.Domain.Stash
{
    /// <summary>
    /// Where taken items live, as far as the use cases are concerned.
    /// </summary>
    public interface IStash
    {
        /// <summary>The file this stash writes.</summary>
        string Location { get; }

        /// <summary>
        /// Append adds to the stored items; Replace overwrites them. Both return whether the write
        /// succeeded.
        /// </summary>
        bool Append(IReadOnlyList<StashedItem> items);
        bool Replace(IReadOnlyList<StashedItem> items);

        IReadOnlyList<StashedItem> Load();
        int Count { get; }
        void Clear();
    }
}
