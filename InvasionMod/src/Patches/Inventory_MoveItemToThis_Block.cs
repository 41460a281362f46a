/*
 * Harmony prefixes that cancel an item move into an inventory, through both MoveItemToThis
 * overloads, and item pickups by a Humanoid whenever ItemGate.Block reports the item as filtered;
 * a false return skips the original method.
 */
using HarmonyLib;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    internal static class Inventory_MoveItemToThis_Block
    {
        private static bool Prefix(Inventory fromInventory, ItemDrop.ItemData item)
        {
            return !ItemGate.Block(item);
        }
    }

    /// <summary>
    /// This overload also takes an amount and grid coordinates, but only the item is checked.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    internal static class Inventory_MoveItemToThisAmount_Block
    {
        private static bool Prefix(Inventory fromInventory, ItemDrop.ItemData item)
        {
            return !ItemGate.Block(item);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    internal static class Humanoid_Pickup_Block
    {
        private static bool Prefix(UnityEngine.GameObject go)
        {
            // A GameObject without an ItemDrop passes null to Block, so the outcome rests on
            // ShouldBlock(null).
            return !ItemGate.Block(go?.GetComponent<ItemDrop>()?.m_itemData);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.PickupPrefab))]
    internal static class Humanoid_PickupPrefab_Block
    {
        private static bool Prefix(UnityEngine.GameObject prefab)
        {
            return !ItemGate.Block(prefab?.GetComponent<ItemDrop>()?.m_itemData);
        }
    }
}
