using HarmonyLib;
using InvasionMod.Composition;

namespace InvasionMod.Patches
{
    // Con el panel del mod abierto, el juego lo trata como un inventario abierto y el personaje no recibe el tecleo.
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.InInventoryEtc))]
    internal static class PlayerController_InInventoryEtc_ModPanel
    {
        private static void Postfix(ref bool __result)
        {
            // This only ever forces true. With both windows closed, the game's own result stands.
            if (ModServices.SearchPanel.IsOpen || ModServices.PactWindow.IsOpen) __result = true;
        }
    }
}
