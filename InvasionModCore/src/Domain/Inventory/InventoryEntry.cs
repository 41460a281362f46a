namespace InvasionMod.Core.Domain.Inventory
{
    /// <summary>
    /// Un item del personaje: el que esta armado, en la barra o guardado en
    /// la mochila. El tier no se mide por posicion: un item de tier 6 vale 6
    /// estes equipado o no.
    /// </summary>
    public readonly struct InventoryEntry
    {
        /// <summary>
        /// Values are stored as given, with no range checks. Name and CrafterName may be null.
        /// </summary>
        public InventoryEntry(string name, int stack, float durability, int quality,
            int variant, int worldLevel, long crafterId, string crafterName, bool equipped)
        {
            Name = name;
            Stack = stack;
            Durability = durability;
            Quality = quality;
            Variant = variant;
            WorldLevel = worldLevel;
            CrafterId = crafterId;
            CrafterName = crafterName;
            Equipped = equipped;
        }

        public string Name { get; }

        public int Stack { get; }
        public float Durability { get; }
        public int Quality { get; }
        public int Variant { get; }
        public int WorldLevel { get; }
        public long CrafterId { get; }
        public string CrafterName { get; }
        public bool Equipped { get; }
    }
}
