// Stand-in for the game's ItemDrop and ItemData: an item, as a prefab or lying in the world, and
// the data of one stack of it. The shared data (name, type, stack size, food values) is one object
// for every stack of the same item.
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        // A copy of a prefab gets its own stack, as the game's instances do.
        m_itemData = m_itemData.Clone();
    }

    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            TwoHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Legs,
            Shoulder,
            Utility,
            Tool,
            Trinket,
        }

        public class SharedData
        {
            public string m_name = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = string.Empty;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public override string ToString() =>
            m_shared.m_name + " x" + m_stack + (m_quality > 1 ? " q" + m_quality : "") + (m_equipped ? " (equipped)" : "");
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() => "(" + x + ", " + y + ")";
}
