/*
 * BepInEx entry point that needs Jotunn and requires every player to run the mod at a matching
 * minor version. Awake builds the settings and the ModServices graph before Harmony patches are
 * applied, so the patches find their services ready. Update drives every per-frame service in a
 * fixed order, each group in its own try/catch reported through Fault. Host-only services run
 * last, after an early return for clients. OnDestroy removes this plugin's patches.
 */
using BepInEx;
using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Infrastructure.Config;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InvasionMod
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.null.invasionmod";
        public const string PluginName = "InvasionMod";
        public const string PluginVersion = "0.9.8";

        /// <summary>
        /// The Harmony id is the plugin GUID, so UnpatchSelf removes only patches made under that
        /// id.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginGUID);
        private ModSettings _settings;

        // Avisar cada 30 segundos y no en cada frame.
        private const float FaultThrottleSeconds = 30f;
        /// <summary>
        /// Time of the last report per block name; the keys are the literal labels Update passes to
        /// Fault.
        /// </summary>
        private static readonly Dictionary<string, float> _lastFault = new Dictionary<string, float>();

        private void Awake()
        {
            _settings = new ModSettings(Config);
            // Must come before PatchAll: the patched methods call into ModServices and would fail
            // if the game invoked them first.
            ModServices.Build(PluginVersion, _settings);
            _harmony.PatchAll();
            ModServices.Log.Info("InvasionMod " + PluginVersion + " cargado");
            ModServices.Telemetry.Event("mod_loaded", "InvasionMod " + PluginVersion + ", Valheim " + global::Version.GetVersionString());
        }

        // Cada bloque de Update va por separado: un fallo en uno no frena a los demas.
        private static void Fault(string what, Exception e)
        {
            float now = Time.time;
            // Example: a block failing at 100 s is logged, failures at 110 s and 125 s are
            // dropped, and one at 131 s is logged again.
            if (_lastFault.TryGetValue(what, out float last) && now - last < FaultThrottleSeconds) return;
            _lastFault[what] = now;
            ModServices.Log.Error(what + " fallo, se saltea este frame: " + e);
        }

        private void Update()
        {
            try
            {
                // With no local player the search panel is forced shut, and the search key is
                // ignored.
                if (!ModServices.LocalPlayer.HasLocalPlayer)
                {
                    if (ModServices.SearchPanel.IsOpen) ModServices.SearchPanel.Close();
                }
                else if (Input.GetKeyDown(_settings.SearchKey))
                {
                    // A status block reason takes priority; the mod-set policy is checked only
                    // when there is none.
                    string blockReason = ModServices.StatusProvider.PanelBlockReason
                        ?? Core.Domain.Mods.ModSetPolicy.BlockReason(ModServices.Mods.ForeignNames);
                    if (blockReason != null)
                    {
                        if (ModServices.SearchPanel.IsOpen) ModServices.SearchPanel.Close();
                        ModServices.Notifier.NotifyPlayer(blockReason);
                    }
                    else
                    {
                        ModServices.SearchPanel.Toggle();
                    }
                }

                // Checked every frame, so a block reason that appears while the panel is open
                // closes it and tells the player.
                if (ModServices.SearchPanel.IsOpen && ModServices.StatusProvider.PanelBlockReason != null)
                {
                    ModServices.SearchPanel.Close();
                    ModServices.Notifier.NotifyPlayer(ModServices.StatusProvider.PanelBlockReason);
                }
            }
            catch (Exception e) { Fault("SearchPanel", e); }

            try
            {
                ModServices.Search.Tick();
                // Cancelling before RandomInvasion.Tick keeps a search that became blocked from
                // advancing this frame.
                if (ModServices.RandomInvasion.Waiting && ModServices.StatusProvider.BlockReason != null)
                {
                    ModServices.RandomInvasion.Cancel(ModServices.StatusProvider.BlockReason);
                    ModServices.Notifier.NotifyPlayer("Invasion search stopped: " + ModServices.StatusProvider.BlockReason);
                }
                ModServices.RandomInvasion.Tick();
                // While the overlay is active the indicator gets null instead of the search
                // status.
                ModServices.SearchIndicator.Tick(ModServices.Overlay.Active ? null : ModServices.RandomInvasion.StatusText);
                ModServices.SearchPanel.RefreshInvadeButton(ModServices.RandomInvasion.Waiting);
            }
            catch (Exception e) { Fault("SearchOpenWorlds", e); }

            try
            {
                ModServices.Overlay.Tick();
                // Escape cancels travel before Travel.Tick, so a cancelled trip is not advanced in
                // the same frame.
                if (Input.GetKeyDown(KeyCode.Escape)) ModServices.Travel.Cancel();
                ModServices.Travel.Tick();
                ModServices.Badge.Tick();
            }
            catch (Exception e) { Fault("TravelToWorld", e); }

            try { ModServices.Filter.Tick(); ModServices.Compliance.Tick(); }
            catch (Exception e) { Fault("EnforceProgressionGate", e); }

            try { ModServices.HostLost.Tick(); }
            catch (Exception e) { Fault("DetectHostLost", e); }

            try
            {
                ModServices.ReturnHome.Tick();
                // Reads ReturnHome's curtain values after its Tick, so the curtain shows this
                // frame's state.
                ModServices.Curtain.Tick(ModServices.ReturnHome.CurtainAlpha, ModServices.ReturnHome.CurtainTitle, ModServices.ReturnHome.CurtainSubtitle);
            }
            catch (Exception e) { Fault("ReturnHome", e); }

            try
            {
                ModServices.InvasionPvp.Tick();
                ModServices.InvasionVisibility.Tick();
                ModServices.CovenantTag.Tick();
                ModServices.InvaderTag.Tick();
            }
            catch (Exception e) { Fault("KeepInvasionPvp", e); }

            try
            {
                ModServices.Aura.Tick();
                ModServices.CovenantAura.Tick();
            }
            catch (Exception e) { Fault("InvaderAura", e); }

            try { ModServices.PactWindow.Tick(ModServices.SearchPanel.IsOpen); }
            catch (Exception e) { Fault("PactWindow", e); }

            try
            {
                // The invaded-world effect applies only with a local player in an active invasion;
                // otherwise false is passed.
                bool markInvaded = ModServices.LocalPlayer.HasLocalPlayer && ModServices.StatusProvider.InvasionActive;
                ModServices.Invaded.Tick(markInvaded, _settings.InvadedWorld);
            }
            catch (Exception e) { Fault("Ambiente de la invasion", e); }

            try { ModServices.Telemetry.Tick(); }
            catch (Exception e) { Fault("ShipTelemetry", e); }

            try { ModServices.Deaths.Tick(); }
            catch (Exception e) { Fault("AnnounceDeaths", e); }

            try { ModServices.BannerView.Tick(); }
            catch (Exception e) { Fault("InvasionBanner", e); }

            // Clients stop here; the audit and PvP-key blocks below run only on the host.
            if (!ModServices.Session.IsHost) return;

            try
            {
                ModServices.HostAudit.Tick();
                ModServices.VisitorCheck.Tick();
                ModServices.Expeller.Tick();
            }
            catch (Exception e) { Fault("RunHostAudit", e); }

            try { if (Input.GetKeyDown(_settings.PvpKey)) ModServices.ManualPvp.Execute(); }
            catch (Exception e) { Fault("Toggle de PVP", e); }
        }

        private void OnDestroy()
        {
            // Removes every patch under this plugin's Harmony id when the plugin object is
            // destroyed.
            _harmony.UnpatchSelf();
        }
    }
}
