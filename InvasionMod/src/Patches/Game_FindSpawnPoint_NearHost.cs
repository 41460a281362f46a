using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Spawn;

namespace InvasionMod.Patches;

// Donde aparece un invasor en su primera entrada: junto al punto que anuncio
// el host, en vez del que elige el juego.
[HarmonyPatch(typeof(Game), "FindSpawnPoint")]
internal static class Game_FindSpawnPoint_NearHost
{
    /// <summary>
    /// Both fields are static and shared by every call. The wait restarts whenever the anchor
    /// changes in X or Z.
    /// </summary>
    private static float _waited;
    private static SpawnPoint _waitingFor;

    /// <summary>
    /// Seconds, summed from dt: the invader waits at least this long even if the area is ready
    /// sooner.
    /// </summary>
    private const float LoadGrace = 4f;
    /// <summary>
    /// Units added above the chosen height so the character does not start inside the ground.
    /// </summary>
    private const float SpawnLift = 0.5f;

    private static bool Prefix(Game __instance, ref UnityEngine.Vector3 point, ref bool usedLogoutPoint, float dt, ref bool __result)
    {
        try
        {
            return Run(__instance, ref point, ref usedLogoutPoint, dt, ref __result);
        }
        catch (System.Exception ex)
        {
            ModServices.Log.Error("SpawnPatches: fallo al elegir donde aparecer, decide el juego: " + ex);
            return true;
        }
    }

    private static bool Run(Game game, ref UnityEngine.Vector3 point, ref bool usedLogoutPoint, float dt, ref bool result)
    {
        // Applies only to a non-host's first spawn; respawns after death and the host use the
        // game's choice.
        if (!game.m_firstSpawn || game.m_respawnAfterDeath || ModServices.Session.IsHost)
        {
            return true;
        }

        var invaderSpawn = ModServices.InvaderSpawn;

        // Set before any early return false, so a frame that keeps waiting reports no point found.
        point = UnityEngine.Vector3.zero;
        usedLogoutPoint = false;
        result = false;

        // El ancla del host todavia no llego: se espera o decide el juego.
        if (!invaderSpawn.HasTarget)
        {
            // True lets the game pick the point; false keeps the invader waiting for the anchor.
            return !invaderSpawn.ShouldWaitForAnchor();
        }

        SpawnPoint anchor = invaderSpawn.Target;

        if (!Same(anchor, _waitingFor))
        {
            _waitingFor = anchor;
            _waited = 0f;
        }

        var home = new UnityEngine.Vector3(anchor.X, anchor.Y, anchor.Z);

        // Las zonas se cargan alrededor de la referencia, asi que se mueve aca.
        ZNet.instance.SetReferencePosition(home);

        _waited += dt;

        // Se espera a que la zona del punto este cargada antes de mirar el suelo.
        if (_waited < LoadGrace || !ZNetScene.instance.IsAreaReady(home))
        {
            return false;
        }

        // Si el suelo esta por encima de la altura guardada, se apoya ahi.
        if (invaderSpawn.TryConfirmTarget(out SpawnPoint target))
        {
            float height = target.Y;

            // Height is only ever raised to the ground, never lowered. Example: saved Y 30, ground
            // 32.4, spawn at 32.9.
            if (ZoneSystem.instance.GetSolidHeight(new UnityEngine.Vector3(target.X, height, target.Z), out float ground, 1000) && ground > height)
            {
                height = ground;
            }

            point = new UnityEngine.Vector3(target.X, height + SpawnLift, target.Z);
            invaderSpawn.Complete(target);
            result = true;
        }

        // Sin confirmacion no hay respaldo: el invasor sigue esperando.
        return false;
    }

    /// <summary>
    /// Only X and Z are compared; Y is ignored.
    /// </summary>
    private static bool Same(SpawnPoint a, SpawnPoint b)
    {
        return a.X == b.X && a.Z == b.Z;
    }
}
