using HarmonyLib;
using InvasionMod.Composition;
using UnityEngine;

namespace InvasionMod.Patches
{
    // Mientras el panel de busqueda o la ventana del pacto estan abiertos, el cursor queda libre despues de que la camara lo capture.
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
    internal static class GameCamera_UpdateMouseCapture_TravelCursor
    {
        private static void Postfix()
        {
            if (!ModServices.SearchPanel.IsOpen && !ModServices.PactWindow.IsOpen) return;
            if (Player.m_localPlayer == null) return;
            // As a postfix this runs after the camera's own capture, so it frees the cursor again
            // every frame the panel or pact window is open.
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }
}
