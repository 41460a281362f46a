namespace InvasionMod.Core.Domain.Stash
{
    /// <summary>
    /// An item set aside until the player is back home: everything needed to build it again.
    /// Name is the item's prefab name.
    /// </summary>
    public sealed class StashedItem
    {
        public string Name { get; set; }

        public int Stack { get; set; }

        public float Durability { get; set; }

        public int Quality { get; set; }

        public int Variant { get; set; }

        public int WorldLevel { get; set; }

        public long CrafterId { get; set; }

        public string CrafterName { get; set; }
    }
}
