/*
 * On every start-menu frame while ForceCommunity is on, turns the open, public and crossplay
 * toggles back on, refills an empty password field from the settings, and disables the toggles and
 * the password field so the user cannot change them. Works alongside the OnWorldStart prefix,
 * which applies the same values when the world launches.
 */
using HarmonyLib;
using TMPro;
using UnityEngine.UI;
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Access;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(FejdStartup), "Update")]
    internal static class FejdStartup_Update_LockServerOptions
    {
        private static void Postfix(FejdStartup __instance)
        {
            if (!ModServices.Settings.ForceCommunity) return;

            FejdStartup script = __instance;
            string password = ModServices.Settings.Password;

            // Only an empty field is refilled, so text already in the field is left as it is.
            if (script.m_serverPassword != null && string.IsNullOrEmpty(script.m_serverPassword.text)) script.m_serverPassword.text = password;
            // Each value is compared before it is written, so a frame where everything is already
            // forced writes nothing.
            if (script.m_openServerToggle != null && !script.m_openServerToggle.isOn) script.m_openServerToggle.isOn = true;
            if (script.m_publicServerToggle != null && !script.m_publicServerToggle.isOn) script.m_publicServerToggle.isOn = true;
            if (script.m_crossplayServerToggle != null && !script.m_crossplayServerToggle.isOn) script.m_crossplayServerToggle.isOn = true;

            Lock(script.m_openServerToggle);
            Lock(script.m_publicServerToggle);
            Lock(script.m_crossplayServerToggle);

            // Bloquea tambien el campo de clave (la config manda), no solo lo visual.
            if (script.m_serverPassword != null)
            {
                // Both disabled and read-only, so the field neither takes focus nor accepts typed
                // text.
                if (script.m_serverPassword.interactable) script.m_serverPassword.interactable = false;
                if (!script.m_serverPassword.readOnly) script.m_serverPassword.readOnly = true;
            }
        }

        /// <summary>
        /// Null toggles are ignored, and an already disabled toggle is not written again.
        /// </summary>
        private static void Lock(Toggle toggle)
        {
            if (toggle != null && toggle.interactable) toggle.interactable = false;
        }
    }
}
