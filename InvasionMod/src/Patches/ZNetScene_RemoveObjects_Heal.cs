using System.Collections.Generic;
using HarmonyLib;
using InvasionMod.Composition;

namespace InvasionMod.Patches;

// Si un objeto de red se destruyo por fuera del juego, ZNetScene.RemoveObjects
// lanza NullReferenceException en cada pasada. Este finalizer saca esas
// entradas de m_instances y traga la excepcion.
[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects))]
internal static class ZNetScene_RemoveObjects_Heal
{
    // El aviso sale como mucho una vez por minuto.
    private const float LogRepeatSeconds = 60f;

    private static System.Exception Finalizer(ZNetScene __instance, System.Exception __exception)
    {
        // Other exception types, or a missing scene, are passed on unchanged.
        if (!(__exception is System.NullReferenceException) || __instance == null)
        {
            return __exception;
        }

        try
        {
            string emptied = Purge(__instance);

            if (emptied is null)
            {
                // No habia nada que sacar: la excepcion sigue su curso.
                return __exception;
            }

            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now - _lastLogAt >= LogRepeatSeconds)
            {
                _lastLogAt = now;
                ModServices.Log.Warning(
                    "ZNetScene: se quitaron objetos de red destruidos por fuera del juego (" +
                    emptied + "). Sin esto el juego tiraba un error por frame.");
            }

            // Devolver null traga la excepcion.
            return null;
        }
        catch (System.Exception ex)
        {
            ModServices.Log.Error("ZNetScene: no se pudo curar la escena: " + ex);
            return __exception;
        }
    }

    // Saca de m_instances las entradas sin vista o sin ZDO y devuelve los
    // nombres de lo que se saco, separados por comas, o null si no habia nada.
    private static string Purge(ZNetScene scene)
    {
        // Dead is a shared static list. It is cleared first in case an earlier pass threw midway.
        Dead.Clear();

        // Entries are collected first and removed afterwards, since removing from the dictionary
        // while iterating it would throw.
        foreach (KeyValuePair<ZDO, ZNetView> pair in scene.m_instances)
        {
            // The Unity null check also catches views whose object was destroyed.
            if (pair.Value == null || pair.Value.GetZDO() == null)
            {
                Dead.Add(pair.Key);
            }
        }

        if (Dead.Count == 0)
        {
            return null;
        }

        var names = new List<string>(Dead.Count);

        foreach (ZDO zdo in Dead)
        {
            scene.m_instances.Remove(zdo);
            names.Add(PrefabName(scene, zdo));
        }

        // Cleared again so the list holds no ZDO references between passes.
        Dead.Clear();

        return string.Join(", ", names);
    }

    private static string PrefabName(ZNetScene scene, ZDO zdo)
    {
        if (zdo is null)
        {
            return "?";
        }

        UnityEngine.GameObject prefab = scene.GetPrefab(zdo.GetPrefab());

        // Falls back to the prefab hash when the scene does not know the prefab.
        return prefab != null ? prefab.name : "hash " + zdo.GetPrefab();
    }

    private static readonly List<ZDO> Dead = new List<ZDO>();
    /// <summary>
    /// Starts at -999 so the first warning is logged at once: now + 999 is already at least 60.
    /// </summary>
    private static float _lastLogAt = -999f;
}
