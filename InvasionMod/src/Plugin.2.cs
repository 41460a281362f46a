/*
 * Sets the mod up once and then drives it every frame. Awake reads settings, builds the shared
 * services and applies all Harmony patches. Update ticks the services in fixed groups, each inside
 * its own try/catch, so an exception in one group does not stop the groups after it. Failures are
 * logged through a per-label throttle that lasts across frames. The host-only groups come last,
 * after an early return that clients take, and OnDestroy removes the patches.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Mods;
using InvasionMod.Infrastructure.Config;
using Jotunn.Utils;
using UnityEngine;

namespace InvasionMod;

// The single entry point only hands control away: catching an exception and
// logging it is allowed, re-implementing a feature here is not. Anything bigger
// than a constructor call is a smell.
[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
internal class Plugin : BaseUnityPlugin
{
    public const string PluginGUID = "com.null.invasionmod";
    public const string PluginName = "InvasionMod";
    public const string PluginVersion = "0.9.3";

    // One log entry per failing step per window, not one per frame: a recurring
    // failure would bury the log. The first failure and any later one outside the
    // window still get through.
    private const float FaultThrottleSeconds = 30f;

    /// <summary>
    /// Maps each step label to the Time.time of its last logged failure. Suppressed failures do not
    /// move it.
    /// </summary>
    private static readonly Dictionary<string, float> _lastFault = new Dictionary<string, float>();

    /// <summary>
    /// Keyed by the plugin id, and used both to apply and to remove this plugin's patches.
    /// </summary>
    private readonly Harmony _harmony = new Harmony(PluginGUID);

    private ModSettings _settings;

    private void Awake()
    {
        // Settings come first because Build takes them. Services are built before patching, so no
        // patched method runs before the services exist.
        _settings = new ModSettings(Config);
        ModServices.Build(PluginVersion, _settings);
        _harmony.PatchAll();
        ModServices.Log.Info($"{PluginName} {PluginVersion} cargado");
    }

    private static void Fault(string what, Exception e)
    {
        float now = Time.time;
        // Example: failures at 10, 25 and 41 seconds are logged at 10, skipped at 25 (15 < 30) and
        // logged at 41 (31 ≥ 30).
        if (_lastFault.TryGetValue(what, out float last) && now - last < FaultThrottleSeconds)
            return;

        _lastFault[what] = now;
        ModServices.Log.Error($"{what} fallo, se saltea este frame: {e}");
    }

    private void Update()
    {
        try {
        // Without a local player the panel is closed and the search key is ignored.
        if (!ModServices.LocalPlayer.HasLocalPlayer)
        {
            if (ModServices.SearchPanel.IsOpen)
                ModServices.SearchPanel.Close();
        }
        else if (Input.GetKeyDown(_settings.SearchKey))
        {
            // The status reason wins. The mod-set check is asked only when the status gives none.
            string block = ModServices.StatusProvider.PanelBlockReason
                        ?? ModSetPolicy.BlockReason(ModServices.Mods.ForeignNames);
            if (block != null)
            {
                if (ModServices.SearchPanel.IsOpen)
                    ModServices.SearchPanel.Close();
                ModServices.Notifier.NotifyPlayer(block);
            }
            else
            {
                ModServices.SearchPanel.Toggle();
            }
        }

        // Checked every frame, so a block that appears while the panel is already open closes it
        // and tells the player why.
        if (ModServices.SearchPanel.IsOpen && ModServices.StatusProvider.PanelBlockReason != null)
        {
            ModServices.SearchPanel.Close();
            ModServices.Notifier.NotifyPlayer(ModServices.StatusProvider.PanelBlockReason);
        }
        } catch (Exception e) { Fault("SearchPanel", e); }

        try {
        ModServices.Search.Tick();
        // The search is cancelled before the tick, so a waiting search does not advance in a frame
        // where a block reason exists.
        if (ModServices.RandomInvasion.Waiting && ModServices.StatusProvider.BlockReason != null)
        {
            ModServices.RandomInvasion.Cancel(ModServices.StatusProvider.BlockReason);
            ModServices.Notifier.NotifyPlayer(
                "Invasion search stopped: " + ModServices.StatusProvider.BlockReason);
        }
        ModServices.RandomInvasion.Tick();
        // Null hides the search status while the overlay is active.
        ModServices.SearchIndicator.Tick(
            ModServices.Overlay.Active ? null : ModServices.RandomInvasion.StatusText);
        ModServices.SearchPanel.RefreshInvadeButton(ModServices.RandomInvasion.Waiting);
        } catch (Exception e) { Fault("SearchOpenWorlds", e); }

        try {
        ModServices.Overlay.Tick();
        // Escape cancels before the travel tick, so the cancel takes effect in the same frame.
        if (Input.GetKeyDown(KeyCode.Escape))
            ModServices.Travel.Cancel();
        ModServices.Travel.Tick();
        ModServices.Badge.Tick();
        } catch (Exception e) { Fault("TravelToWorld", e); }

        try { ModServices.Filter.Tick(); ModServices.Compliance.Tick(); }
        catch (Exception e) { Fault("EnforceProgressionGate", e); }

        try { ModServices.HostLost.Tick(); }
        catch (Exception e) { Fault("DetectHostLost", e); }

        try {
        // ReturnHome ticks before the curtain reads its alpha and texts, so the curtain shows this
        // frame's values.
        ModServices.ReturnHome.Tick();
        ModServices.Curtain.Tick(ModServices.ReturnHome.CurtainAlpha,
                                 ModServices.ReturnHome.CurtainTitle,
                                 ModServices.ReturnHome.CurtainSubtitle);
        } catch (Exception e) { Fault("ReturnHome", e); }

        try {
        // An open invasion is always PvP; outside one the local player is untouched.
        ModServices.InvasionPvp.Tick();
        ModServices.InvasionVisibility.Tick();
        ModServices.InvaderTag.Tick();
        } catch (Exception e) { Fault("KeepInvasionPvp", e); }

        try {
        ModServices.Deaths.Tick();
        } catch (Exception e) { Fault("AnnounceDeaths", e); }

        // The audit only runs on the host and everything it does is authoritative.
        if (!ModServices.Session.IsHost) return;

        // Reached only on the host. Clients returned above, so the PvP key below does nothing for
        // them.
        try {
        ModServices.HostAudit.Tick();
        ModServices.VisitorCheck.Tick();
        ModServices.Expeller.Tick();
        } catch (Exception e) { Fault("RunHostAudit", e); }

        try
        {
            if (Input.GetKeyDown(_settings.PvpKey))
                ModServices.ManualPvp.Execute();
        }
        catch (Exception e) { Fault("Toggle de PVP", e); }
    }

    private void OnDestroy()
    {
        // Removes every patch applied under this plugin's Harmony id.
        _harmony.UnpatchSelf();
    }
}
