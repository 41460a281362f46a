/*
 * Harmony patches on the start menu. When ForceCommunity is on, a prefix on world start validates
 * the password and sets the open, public and crossplay toggles and the password field before the
 * original method runs. An Update postfix then re-applies those values and disables the controls
 * on every menu frame. If validation fails, the menu is left alone and the world starts with the
 * player's own choices. A second postfix on world start, independent of ForceCommunity, records
 * the host's own world options.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Infrastructure.Valheim;

namespace InvasionMod.Patches;

// Community server defaults: when ForceCommunity is on, the world is always
// open, listed, crossplay, and protected with the configured password. The
// toggles are locked every frame afterwards so the host cannot turn them off.
[HarmonyPatch(typeof(FejdStartup), "OnWorldStart")]
internal static class FejdStartup_OnWorldStart_ForceServerOptions
{
    /// <summary>
    /// Static, so the foreign-mod warning appears at most once per game session, however many
    /// worlds are started.
    /// </summary>
    private static bool _warned;

    /// <summary>
    /// Every path returns true, so the original OnWorldStart always runs; the prefix only changes
    /// what that method finds on the menu.
    /// </summary>
    private static bool Prefix(FejdStartup __instance)
    {
        if (!ModServices.Settings.ForceCommunity)
        {
            return true;
        }

        // Placed before validation, so the warning shows even when forcing is then refused.
        WarnOnceIfForeignMods();

        FejdStartup fejd = __instance;
        World world = fejd.m_world;

        string error;
        if (!ModServices.Settings.TryValidate(world, out error))
        {
            // Forcing is all-or-nothing: after a failed check no toggle is touched, and returning
            // true lets the world start with the player's settings.
            ModServices.Log.Error("No se forzo comunidad: " + error +
                ". Arreglar 'Server > Password' en BepInEx/config/com.null.invasionmod.cfg, o poner 'ForceCommunity' en false para abrir un mundo privado.");
            return true;
        }

        string password = ModServices.Settings.Password;

        // Each control is null-checked on its own, so a missing one is skipped and the rest are
        // still forced.
        if (fejd.m_openServerToggle != null)
        {
            fejd.m_openServerToggle.isOn = true;
        }

        if (fejd.m_publicServerToggle != null)
        {
            fejd.m_publicServerToggle.isOn = true;
        }

        if (fejd.m_crossplayServerToggle != null)
        {
            fejd.m_crossplayServerToggle.isOn = true;
        }

        if (fejd.m_serverPassword != null)
        {
            fejd.m_serverPassword.text = password;
        }

        // The password also goes to the settings service, even when the text field is missing.
        ModServices.Settings.SetWorldPassword(password);

        ModServices.Log.Info("Servidor forzado: comunidad + crossplay, clave de la config " +
            $"({password.Length} caracteres). Rango del mundo: " +
            TierScale.Name(ModServices.WorldProgress.ReadTier()) + ".");
        return true;
    }

    private static void WarnOnceIfForeignMods()
    {
        if (_warned)
        {
            return;
        }
        // Set before any other work, so an empty list or a failed popup still ends the warnings
        // for good.
        _warned = true;

        IReadOnlyList<string> foreignNames = ModServices.Mods.ForeignNames;
        if (foreignNames.Count == 0)
        {
            return;
        }

        string list = string.Join(", ", foreignNames);
        ModServices.Log.Warning("Plugins de mas: " + list + ". Las invasiones quedan desactivadas.");

        try
        {
            // Without a popup the log line is the only notice, and a popup error is logged only as
            // a warning.
            if (UnifiedPopup.IsAvailable())
            {
                UnifiedPopup.Push(new WarningPopup(
                    "InvasionMod: other mods loaded",
                    "You have these mods loaded:\n\n" + list + "\n\n" +
                    "Invasions are disabled: you cannot invade, open your world to " +
                    "invaders, or join another player's world. Only InvasionMod and " +
                    "Jotunn are allowed, so that everyone plays under the same " +
                    "conditions.\n\nRemove them (or use a separate mod manager profile) " +
                    "to play invasions.",
                    null,
                    true));
            }
        }
        catch (Exception ex)
        {
            ModServices.Log.Warning("No se pudo mostrar el aviso de mods: " + ex.Message);
        }
    }
}


[HarmonyPatch(typeof(FejdStartup), "Update")]
internal static class FejdStartup_Update_LockServerOptions
{
    /// <summary>
    /// Runs after each menu frame, so a toggle the player switches off is back on by the next
    /// frame.
    /// </summary>
    private static void Postfix(FejdStartup __instance)
    {
        if (!ModServices.Settings.ForceCommunity)
        {
            return;
        }

        FejdStartup fejd = __instance;
        string password = ModServices.Settings.Password;

        if (fejd.m_serverPassword != null)
        {
            // Only set when empty.
            if (string.IsNullOrEmpty(fejd.m_serverPassword.text))
            {
                fejd.m_serverPassword.text = password;
            }
        }

        if (fejd.m_openServerToggle != null && !fejd.m_openServerToggle.isOn)
        {
            fejd.m_openServerToggle.isOn = true;
        }

        if (fejd.m_publicServerToggle != null && !fejd.m_publicServerToggle.isOn)
        {
            fejd.m_publicServerToggle.isOn = true;
        }

        if (fejd.m_crossplayServerToggle != null && !fejd.m_crossplayServerToggle.isOn)
        {
            fejd.m_crossplayServerToggle.isOn = true;
        }

        // Locking follows the forcing above, so a control is never frozen while off.
        Lock(fejd.m_openServerToggle);
        Lock(fejd.m_publicServerToggle);
        Lock(fejd.m_crossplayServerToggle);

        if (fejd.m_serverPassword != null)
        {
            // Visible but read-only.
            if (fejd.m_serverPassword.interactable)
            {
                fejd.m_serverPassword.interactable = false;
            }

            if (!fejd.m_serverPassword.readOnly)
            {
                fejd.m_serverPassword.readOnly = true;
            }
        }
    }

    private static void Lock(UnityEngine.UI.Toggle toggle)
    {
        if (toggle != null && toggle.interactable)
        {
            toggle.interactable = false;
        }
    }
}


// Anota las opciones del mundo propio al arrancarlo. Si algo falla sale un
// aviso y el mod sigue adelante.
[HarmonyPatch(typeof(FejdStartup), "OnWorldStart")]
internal static class FejdStartup_OnWorldStart_RememberHome
{
    /// <summary>
    /// Runs after the original OnWorldStart and any ForceCommunity prefix, so when forcing applied,
    /// the menu passed on already holds the forced values.
    /// </summary>
    private static void Postfix(FejdStartup __instance)
    {
        try
        {
            if (__instance.m_startingWorld)
            {
                ModServices.HomeWorld.Remember(__instance);
            }
        }
        catch (System.Exception ex)
        {
            ModServices.Log.Warning("No se pudieron anotar las opciones del mundo propio: " + ex.Message);
        }
    }
}
