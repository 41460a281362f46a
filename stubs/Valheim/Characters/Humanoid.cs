// Stand-in for the game's Humanoid: a character with an inventory and equipment. Picking up puts an
// item in the inventory; equipping shows the item on the character's VisEquipment.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);

    public Inventory GetInventory() => m_inventory;

    /// <summary>Picks up an item lying in the world; the item object goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || IsDead() || !m_inventory.AddItem(drop.m_itemData)) return false;
        ItemPicked(drop.m_itemData);
        Object.Destroy(go);
        return true;
    }

    /// <summary>Puts a new item made from a prefab straight into the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        if (stackSize > 0) item.m_stack = stackSize;
        if (!m_inventory.AddItem(item)) return null;
        ItemPicked(item);
        return item;
    }

    protected virtual void ItemPicked(ItemDrop.ItemData item)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, item.m_stack);
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.GetAllItems().Contains(item)) return false;
        foreach (ItemDrop.ItemData other in m_inventory.GetAllItems().Where(i => i.m_equipped && i != item && VisEquipment.SlotOf(i) == VisEquipment.SlotOf(item)).ToList())
        {
            UnequipItem(other, triggerEquipEffects);
        }
        item.m_equipped = true;
        GetComponent<VisEquipment>()?.Show(item);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.m_equipped) return;
        item.m_equipped = false;
        GetComponent<VisEquipment>()?.Hide(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().Where(i => i.m_equipped).ToList()) UnequipItem(item, false);
    }

    /// <summary>Swings the weapon in hand; a dead character cannot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        return !IsDead();
    }
}
