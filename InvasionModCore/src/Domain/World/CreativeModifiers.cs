namespace InvasionMod.Core.Domain.World
{
    /// <summary>
    /// The world modifiers that make building or crafting free (hammer or creative mode), named as
    /// the game's global keys.
    /// </summary>
    public static class CreativeModifiers
    {
        private static readonly string[] Names = { "NoBuildCost", "NoCraftCost" };

        /// <summary>The first of them active in the world, or null.</summary>
        public static string FirstActive(IWorldModifiers world)
        {
            if (world == null)
            {
                return null;
            }

            foreach (string name in Names)
            {
                if (world.IsActive(name))
                {
                    return name;
                }
            }

            return null;
        }
    }
}
