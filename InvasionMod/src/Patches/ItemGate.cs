using InvasionMod.Composition;

namespace InvasionMod.Patches
{
    // Compuerta comun de los parches de inventario y recogida: si el filtro bloquea el item, avisa y lo impide.
    internal static class ItemGate
    {
        public static bool Block(ItemDrop.ItemData item)
        {
            string itemName = item?.m_shared?.m_name;
            // True means the caller must skip the original. A null item or null shared data passes
            // a null name to the filter.
            if (!ModServices.Filter.ShouldBlock(itemName)) return false;
            ModServices.Filter.NotifyBlocked(itemName);
            return true;
        }
    }
}
