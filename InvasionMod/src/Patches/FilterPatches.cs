using HarmonyLib;
using InvasionMod.Composition;
using UnityEngine;

namespace InvasionMod.Patches;

// Every way an item reaches a player's inventory goes through one of these four.
// Blocking at all four is what keeps the filter from being a speed bump.
internal static class ItemGate
{
    public static bool Block(ItemDrop.ItemData item)
    {
        // A null item or shared data gives a null name; ShouldBlock decides what that means.
        string name = item?.m_shared?.m_name;
        // A missing item counts as quality 1.
        if (!ModServices.Filter.ShouldBlock(name, item != null ? item.m_quality : 1))
            return false;

        ModServices.Filter.NotifyBlocked(name);
        // Returning true makes each prefix return false, which skips the original so the item
        // never arrives.
        return true;
    }
}

// Moves between inventories go through these two overloads.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory), typeof(ItemDrop.ItemData))]
internal static class Inventory_MoveItemToThis_Block
{
    private static bool Prefix(Inventory fromInventory, ItemDrop.ItemData item)
        => !ItemGate.Block(item);
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int))]
internal static class Inventory_MoveItemToThisAmount_Block
{
    private static bool Prefix(Inventory fromInventory, ItemDrop.ItemData item)
        => !ItemGate.Block(item);
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
internal static class Humanoid_Pickup_Block
{
    /// <summary>
    /// A GameObject with no ItemDrop gives null, which ItemGate passes to ShouldBlock as a null
    /// name.
    /// </summary>
    private static bool Prefix(GameObject go)
        => !ItemGate.Block(go?.GetComponent<ItemDrop>()?.m_itemData);
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.PickupPrefab))]
internal static class Humanoid_PickupPrefab_Block
{
    private static bool Prefix(GameObject prefab)
        => !ItemGate.Block(prefab?.GetComponent<ItemDrop>()?.m_itemData);
}
