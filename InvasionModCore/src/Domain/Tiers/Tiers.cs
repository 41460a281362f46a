using System.Collections.Generic;

namespace InvasionMod.Core.Domain.Tiers
{
    /// <summary>
    /// Maps an item name to its progression tier.
    /// </summary>
    public interface ITierResolver
    {
        /// <summary>The progression tier of an item.</summary>
        int Resolve(string itemName);
    }

    /// <summary>What an item's recipe needs, for explaining a refusal rather than just naming it.</summary>
    public interface IRecipeIndex
    {
        IReadOnlyList<string> IngredientsOf(string outputName);
    }
}
