// Stand-in for the game's Inventory: a grid of item stacks, one stack a slot. Items are made by
// prefab name from ObjectDB; moving between inventories goes through MoveItemToThis.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = topFirst ? 0 : m_height - 1; y >= 0 && y < m_height; y += topFirst ? 1 : -1)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>
    /// The stack count is ignored here, and only a free slot counts. The game also counts the room
    /// left in stacks of the same item.
    /// </summary>
    public bool CanAddItem(GameObject prefab, int stack = -1) =>
        prefab != null && prefab.GetComponent<ItemDrop>() != null && FindEmptySlot(true).x >= 0;

    /// <summary>Tops up the stacks of the same item, then puts the rest in the first free slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared == item.m_shared && i.m_quality == item.m_quality))
        {
            int moved = Mathf.Min(item.m_stack, item.m_shared.m_maxStackSize - stack.m_stack);
            if (moved <= 0) continue;
            stack.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack == 0)
            {
                Changed(true, false);
                return true;
            }
        }
        Vector2i slot = FindEmptySlot(true);
        if (slot.x < 0) return false;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        Changed(true, false);
        return true;
    }

    /// <summary>A new stack of the prefab <paramref name="name"/> in a given slot.</summary>
    public bool AddItem(string name, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant,
        long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp, bool quiet, bool force)
    {
        ItemDrop.ItemData item = Create(name, stack, quality, variant, crafterID, crafterName);
        if (item == null || pos.x < 0 || m_inventory.Any(i => i.m_gridPos.x == pos.x && i.m_gridPos.y == pos.y)) return false;
        item.m_durability = durability;
        item.m_equipped = equipped;
        item.m_worldLevel = worldLevel;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed(true, false);
        return true;
    }

    /// <summary>A new stack of the prefab <paramref name="name"/> in the first free slot; null if it does not fit.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool quiet)
    {
        ItemDrop.ItemData item = Create(name, stack, quality, variant, crafterID, crafterName);
        return item != null && AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(true, false);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (FindEmptySlot(true).x < 0 || !fromInventory.RemoveItem(item)) return;
        item.m_equipped = false;
        AddItem(item);
    }

    /// <summary>Moves <paramref name="amount"/> of a stack into the free slot (x, y).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || x >= m_width || y < 0 || y >= m_height || m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return false;
        if (amount <= 0 || !fromInventory.GetAllItems().Contains(item)) return false;
        ItemDrop.ItemData moved = item;
        if (amount < item.m_stack)
        {
            moved = item.Clone();
            moved.m_stack = amount;
            item.m_stack -= amount;
            fromInventory.Changed(true, false);
        }
        else
        {
            fromInventory.RemoveItem(item);
        }
        moved.m_equipped = false;
        moved.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(moved);
        Changed(true, false);
        return true;
    }

    /// <summary>Tells the inventory's views to redraw; no view is drawn here.</summary>
    public void Changed(bool notify, bool immediate)
    {
    }

    private static ItemDrop.ItemData Create(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? string.Empty;
        item.m_dropPrefab = prefab;
        return item;
    }

    public override string ToString() => m_name + ": " + (m_inventory.Count == 0 ? "empty" : string.Join(", ", m_inventory));
}
