/*
 * Replaces the game's first-spawn point for a non-host invader with a target from
 * PlaceInvaderSpawn. The game keeps calling FindSpawnPoint with the frame delta; returning false
 * with result false makes it try again, which lets this patch anchor at the target and wait until
 * the area loads. Respawns after death and the host fall back to the game's own logic.
 */
using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Core.Application.UseCases;
using InvasionMod.Core.Domain.Spawn;
using UnityEngine;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
    internal static class Game_FindSpawnPoint_NearHost
    {
        /// <summary>
        /// Seconds to wait at a target before the area check counts; at 0.02 s per call this is 200
        /// calls.
        /// </summary>
        private const float LoadGrace = 4f;

        /// <summary>
        /// Height added above the chosen ground point.
        /// </summary>
        private const float SpawnLift = 0.5f;

        private static float _waited;
        /// <summary>
        /// The target that the wait timer belongs to; switching to a different target restarts the
        /// timer.
        /// </summary>
        private static SpawnPoint _waitingFor;

        private static bool Prefix(Game __instance, ref Vector3 point, ref bool usedLogoutPoint, float dt, ref bool __result)
        {
            // Un fallo no puede dejar al invasor sin spawn: decide el juego.
            try { return Run(__instance, ref point, ref usedLogoutPoint, dt, ref __result); }
            catch (System.Exception ex)
            {
                ModServices.Log.Error("SpawnPatches: fallo al elegir donde aparecer, decide el juego: " + ex);
                return true;
            }
        }

        private static bool Run(Game game, ref Vector3 point, ref bool usedLogoutPoint, float dt, ref bool result)
        {
            if (!game.m_firstSpawn || game.m_respawnAfterDeath || ModServices.Session.IsHost) return true;
            PlaceInvaderSpawn spawn = ModServices.InvaderSpawn;

            // The outputs are reset before any early false, so the game never reads a stale point.
            point = Vector3.zero;
            usedLogoutPoint = false;
            result = false;

            // With no target yet, false means keep waiting for the anchor and true hands the spawn
            // to the game.
            if (!spawn.HasTarget) return !spawn.ShouldWaitForAnchor();

            SpawnPoint target = spawn.Target;
            if (!Same(target, _waitingFor)) { _waitingFor = target; _waited = 0f; }

            var point3 = new Vector3(target.X, target.Y, target.Z);

            // Ancla en el punto y espera a que cargue.
            ZNet.instance.SetReferencePosition(point3);
            _waited += dt;
            // Both conditions must pass: an area that is ready at 2.5 s still waits until 4 s.
            if (_waited < LoadGrace || !ZNetScene.instance.IsAreaReady(point3)) return false;

            // If confirmation fails, the call reports no spawn and the next call tries again.
            if (!spawn.TryConfirmTarget(out SpawnPoint placed)) return false;

            // Si el suelo solido queda por encima del punto, se sube a el.
            float y = placed.Y;
            // Example: a target at Y 30 with solid height 32 spawns at 32.5, while solid height 28
            // keeps it at 30.5.
            if (ZoneSystem.instance.GetSolidHeight(new Vector3(placed.X, y, placed.Z), out float floor) && floor > y) y = floor;

            point = new Vector3(placed.X, y + SpawnLift, placed.Z);
            spawn.Complete(placed);
            result = true;
            // Skips the original, with result true telling the game that the point is final.
            return false;
        }

        /// <summary>
        /// Only X and Z are compared, so a target that changes only in height keeps the timer
        /// running.
        /// </summary>
        private static bool Same(SpawnPoint a, SpawnPoint b) => a.X == b.X && a.Z == b.Z;
    }
}
