/*
 * A Harmony postfix on Player.OnSpawned that runs on every spawn and always applies the invasion
 * PVP rule. On the host it runs the world-load hooks once per loaded world, then on every spawn
 * refreshes the open-world state, restores stashed items and shows one combined arrival message. A
 * client in a foreign world applies the filter instead. Any exception is logged and the spawn goes
 * on.
 */
using System;
using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Core.Application.UseCases;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Infrastructure.Fx;

namespace InvasionMod.Patches
{
    /// <summary>
    /// Al aparecer el jugador: PVP de la invasion, y en el host la carga del mundo,
    /// la devolucion de objetos guardados y los avisos de vuelta a casa.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_WorldReady
    {
        /// <summary>
        /// Compared by reference, so a different World object, whether another world or a reload,
        /// runs the load hooks again.
        /// </summary>
        private static World _auditedWorld;

        private static void Postfix(Player __instance)
        {
            try
            {
                Run();
            }
            catch (Exception ex)
            {
                ModServices.Log.Error("WorldLoadPatches: fallo en OnSpawned, se sigue igual: " + ex);
            }
        }

        private static void Run()
        {
            ModServices.InvasionPvp.Execute();

            if (ModServices.Session.IsHost)
            {
                var world = ZNet.GetWorldIfIsHost();
                if (!ReferenceEquals(_auditedWorld, world))
                {
                    // Una sola vez por mundo cargado.
                    _auditedWorld = world;
                    ModServices.OnWorldLoaded();
                    // "?" stands in for the day when EnvMan is absent.
                    var day = EnvMan.instance == null ? "?" : EnvMan.instance.GetDay().ToString();
                    ModServices.ProgressReport.Execute(day);
                    ModServices.Telemetry.Event(
                        "world_loaded",
                        "dia " + day + ", rango " + TierScale.Name(ModServices.WorldOpen.CurrentTier));
                }

                ModServices.WorldOpen.Refresh();

                var restored = ModServices.StashRestore.Execute();
                // Read right after Execute, so they describe this restore.
                var buried = ModServices.StashRestore.Buried;
                var notDelivered = ModServices.StashRestore.NotDelivered;
                var reward = ModServices.ReturnHome.TakePendingReward();
                // The first count is items delivered; restored 10, buried 3 and not delivered 2
                // gives 5.
                var stashMessage = RestoreStashedItems.ArrivalMessage(
                    restored - buried - notDelivered, buried, notDelivered, reward);

                // A pending reward adds the beam and the triumph sound at the local player.
                if (reward != null)
                {
                    WorldFx.RewardBeam(Player.m_localPlayer.transform.position);
                    SynthAudio.PlayTriumph();
                }

                var notice = ModServices.ReturnHome.TakeArrivalNotice();
                // With both texts the notice comes first, joined by a space; with neither nothing
                // is shown.
                if (stashMessage != null || notice != null)
                {
                    string message;
                    if (notice == null)
                    {
                        message = stashMessage;
                    }
                    else if (stashMessage == null)
                    {
                        message = notice;
                    }
                    else
                    {
                        message = notice + " " + stashMessage;
                    }
                    ModServices.Notifier.NotifyPlayer(message);
                }
            }
            else if (ModServices.Visit.InForeignWorld)
            {
                ModServices.Filter.Apply();
            }
        }
    }
}
