using HarmonyLib;
using InvasionMod.Composition;
using UnityEngine;

namespace InvasionMod.Patches
{
    // Jefes del juego base: al morir uno se registra la derrota por el nombre de su prefab.
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class Character_OnDeath_RecordBoss
    {
        private static void Postfix(Character __instance)
        {
            // Non-boss characters are skipped, and nothing is recorded without a ZoneSystem
            // instance.
            if (__instance == null || !__instance.m_boss || ZoneSystem.instance == null) return;
            ModServices.BossDefeat.Execute(global::Utils.GetPrefabName(__instance.gameObject));
        }
    }
}
