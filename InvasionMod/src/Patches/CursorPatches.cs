using HarmonyLib;
using InvasionMod.Composition;
using UnityEngine;

namespace InvasionMod.Patches;

// GameCamera.UpdateMouseCapture owns the cursor capture, so while the panel is open
// the cursor is freed again after it runs. Both patches are needed: one frees the
// cursor every frame, the other tells the game a menu is open so it stops
// re-locking the cursor at all.
[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
internal static class GameCamera_UpdateMouseCapture_TravelCursor
{
    private static void Postfix()
    {
        if (!ModServices.SearchPanel.IsOpen) return;
        // Without a local player, the game keeps its own cursor handling even while the panel is
        // open.
        if (Player.m_localPlayer == null) return;

        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}

[HarmonyPatch(typeof(PlayerController), nameof(PlayerController.InInventoryEtc))]
internal static class PlayerController_InInventoryEtc_ModPanel
{
    private static void Postfix(ref bool __result)
    {
        // This only ever forces true and never clears a true set by the game.
        if (ModServices.SearchPanel.IsOpen)
            __result = true;
    }
}
