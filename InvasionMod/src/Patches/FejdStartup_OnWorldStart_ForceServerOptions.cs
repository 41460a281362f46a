/*
 * Before the start menu launches a world with ForceCommunity on, switches the server to open,
 * public and crossplay and fills in the password from the mod settings. If the settings fail
 * validation for the chosen world, the menu choices are left as they are and the reason is logged.
 * A single warning per process, in the log and as a popup, reports plugins other than the allowed
 * ones. The prefix always returns true, so the game's own OnWorldStart still runs with the
 * adjusted toggles.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine.UI;
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Access;
using InvasionMod.Core.Domain.Mods;
using InvasionMod.Core.Domain.Tiers;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(FejdStartup), "OnWorldStart")]
    internal static class FejdStartup_OnWorldStart_ForceServerOptions
    {
        /// <summary>
        /// Static, so the foreign-mod warning is shown at most once while the process runs.
        /// </summary>
        private static bool _warned;

        private static bool Prefix(FejdStartup __instance)
        {
            if (!ModServices.Settings.ForceCommunity) return true;

            // The warning comes before validation, so it appears even when forcing is then
            // refused.
            WarnOnceIfForeignMods();

            FejdStartup script = __instance;
            World world = script.m_world;

            if (!ModServices.Settings.TryValidate(world, out string reason))
            {
                ModServices.Log.Error("No se forzo comunidad: " + reason + ". Arreglar 'Server > Password' en BepInEx/config/com.null.invasionmod.cfg, o poner 'ForceCommunity' en false para abrir un mundo privado.");
                return true;
            }

            string password = ModServices.Settings.Password;

            // Null toggles are skipped instead of throwing.
            if (script.m_openServerToggle != null) script.m_openServerToggle.isOn = true;
            if (script.m_publicServerToggle != null) script.m_publicServerToggle.isOn = true;
            if (script.m_crossplayServerToggle != null) script.m_crossplayServerToggle.isOn = true;

            if (script.m_serverPassword != null) script.m_serverPassword.text = password;
            // The same password goes into the menu field and, through SetWorldPassword, into the
            // settings.
            ModServices.Settings.SetWorldPassword(password);

            // Only the password's length is logged, never its text.
            ModServices.Log.Info("Servidor forzado: comunidad + crossplay, clave de la config " + $"({password.Length} caracteres). Rango del mundo: {TierScale.Name(ModServices.WorldProgress.ReadTier())}.");
            return true;
        }

        private static void WarnOnceIfForeignMods()
        {
            if (_warned) return;
            // Set before any check, so an empty list or a popup error still uses up the single
            // warning.
            _warned = true;

            IReadOnlyList<string> foreign = ModServices.Mods.ForeignNames;
            if (foreign.Count == 0) return;

            string names = string.Join(", ", foreign);
            ModServices.Log.Warning("Plugins de mas: " + names + ". Las invasiones quedan desactivadas.");

            // A popup failure only logs a warning; the world start goes on.
            try
            {
                if (UnifiedPopup.IsAvailable())
                {
                    UnifiedPopup.Push(new WarningPopup("InvasionMod: other mods loaded", "You have these mods loaded:\n\n" + names + "\n\nInvasions are disabled: you cannot invade, open your world to invaders, or join another player's world. Only InvasionMod and Jotunn are allowed, so that everyone plays under the same conditions.\n\nRemove them (or use a separate mod manager profile) to play invasions.", null, true));
                }
            }
            catch (System.Exception ex)
            {
                ModServices.Log.Warning("No se pudo mostrar el aviso de mods: " + ex.Message);
            }
        }
    }
}
