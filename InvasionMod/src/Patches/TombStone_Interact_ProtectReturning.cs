/*
 * Stops the local player from looting tombstones during ReturnHome protection, showing a message
 * in the centre of the screen and reporting the interaction as failed; any error lets the game
 * handle the interaction.
 */
using HarmonyLib;
using InvasionMod.Composition;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(TombStone), "Interact")]
    internal static class TombStone_Interact_ProtectReturning
    {
        private static bool Prefix(Humanoid character, ref bool __result)
        {
            try
            {
                if (character == Player.m_localPlayer && ModServices.ReturnHome.IsProtected)
                {
                    character.Message(MessageHud.MessageType.Center, "The invasion is over: you cannot loot tombstones.");
                    // False reports the interaction as failed, and returning false skips the
                    // game's Interact.
                    __result = false;
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                ModServices.Log.Error("VictoryPatches: no se pudo revisar la tumba: " + ex);
            }
            return true;
        }
    }
}
