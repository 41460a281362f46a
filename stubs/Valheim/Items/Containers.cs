// Stand-in for the game's Container, TombStone and VisEquipment: a chest's inventory, a dead
// player's grave (emptied into whoever interacts with it) and what a character shows it wears.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    private Inventory m_inventory;

    private void Awake()
    {
        // Every container here is 8 by 4. In the game the size comes from the container's own
        // width and height fields.
        m_inventory = new Inventory(name, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
}

public class TombStone : MonoBehaviour
{
    /// <summary>Stand-in only: the graves in the world, oldest first.</summary>
    public static readonly List<TombStone> m_graves = new List<TombStone>();

    public string m_ownerName = string.Empty;
    public long m_ownerUID;

    private void OnDestroy()
    {
        m_graves.Remove(this);
    }

    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName;
        m_ownerUID = ownerUID;
        if (!m_graves.Contains(this)) m_graves.Add(this);
    }

    /// <summary>Takes everything out of the grave; an emptied grave goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        Inventory grave = GetComponent<Container>().GetInventory();
        foreach (ItemDrop.ItemData item in grave.GetAllItems().ToList()) character.GetInventory().MoveItemToThis(grave, item);
        if (grave.GetAllItems().Count == 0) Object.Destroy(gameObject);
        return true;
    }
}

public class VisEquipment : MonoBehaviour
{
    public int m_chestItem;
    public int m_legItem;
    public int m_helmetItem;
    public int m_shoulderItem;
    public int m_utilityItem;
    public int m_leftItem;
    public int m_rightItem;
    public int m_leftBackItem;
    public int m_rightBackItem;
    public string m_trinketItem = string.Empty;

    internal static string SlotOf(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: return "helmet";
            case ItemDrop.ItemData.ItemType.Chest: return "chest";
            case ItemDrop.ItemData.ItemType.Legs: return "legs";
            case ItemDrop.ItemData.ItemType.Shoulder: return "shoulder";
            case ItemDrop.ItemData.ItemType.Utility: return "utility";
            case ItemDrop.ItemData.ItemType.Trinket: return "trinket";
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Bow: return "left";
            default: return "right";
        }
    }

    internal void Show(ItemDrop.ItemData item) => Set(item, item.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty);

    internal void Hide(ItemDrop.ItemData item) => Set(item, string.Empty);

    private void Set(ItemDrop.ItemData item, string prefab)
    {
        int hash = prefab.Length > 0 ? Utils.StableHash(prefab) : 0;
        switch (SlotOf(item))
        {
            case "helmet": m_helmetItem = hash; break;
            case "chest": m_chestItem = hash; break;
            case "legs": m_legItem = hash; break;
            case "shoulder": m_shoulderItem = hash; break;
            case "utility": m_utilityItem = hash; break;
            case "trinket": m_trinketItem = prefab.Length > 0 ? item.m_shared.m_name : string.Empty; break;
            case "left": m_leftItem = hash; break;
            default: m_rightItem = hash; break;
        }
    }
}
