/*
 * After the local player spawns, applies invasion PvP. On the host it then runs the once-per-world
 * load work and the progress report, refreshes the open-world state and restores stashed items,
 * showing one combined arrival message. A client in a foreign world applies its filter instead.
 * Errors are logged and the spawn continues.
 */
using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Core.Application.UseCases;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_WorldReady
    {
        /// <summary>
        /// The last world the once-per-world work ran for; it is compared by reference, so respawns
        /// in the same world skip that work.
        /// </summary>
        private static World _auditedWorld;

        private static void Postfix(Player __instance)
        {
            try { Run(); }
            catch (System.Exception ex)
            {
                ModServices.Log.Error("WorldLoadPatches: fallo en OnSpawned, se sigue igual: " + ex);
            }
        }

        private static void Run()
        {
            ModServices.InvasionPvp.Execute();

            if (ModServices.Session.IsHost)
            {
                World world = ZNet.GetWorldIfIsHost();
                if (!ReferenceEquals(_auditedWorld, world))
                {
                    _auditedWorld = world;
                    ModServices.OnWorldLoaded();
                    string day = EnvMan.instance == null ? "?" : EnvMan.instance.GetDay().ToString();
                    ModServices.ProgressReport.Execute(day);
                }

                ModServices.WorldOpen.Refresh();

                int restored = ModServices.StashRestore.Execute();
                int buried = ModServices.StashRestore.Buried;
                int notDelivered = ModServices.StashRestore.NotDelivered;

                // The first count excludes buried and undelivered items: for example, 10 restored
                // with 2 buried and 1 not delivered passes 7.
                string arrival = RestoreStashedItems.ArrivalMessage(restored - buried - notDelivered, buried, notDelivered, ModServices.ReturnHome.TakePendingReward());
                string notice = ModServices.ReturnHome.TakeArrivalNotice();
                // When both texts exist, the notice comes first, followed by the arrival text,
                // joined by a space.
                if (arrival != null || notice != null) ModServices.Notifier.NotifyPlayer(notice == null ? arrival : arrival == null ? notice : notice + " " + arrival);
            }
            else if (ModServices.Visit.InForeignWorld) ModServices.Filter.Apply();
        }
    }
}
