/*
 * Caps every skill level read for the local player through StatCaps and rounds the result down to
 * a whole level; for example, a capped 34.7 becomes 34.
 */
using HarmonyLib;
using UnityEngine;
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Caps;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(Skills), "GetSkillLevel")]
    internal static class Skills_GetSkillLevel_Cap
    {
        private static void Postfix(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            if (__instance.m_player == null || __instance.m_player != Player.m_localPlayer) return;

            __result = Mathf.Floor(ModServices.StatCaps.CapSkill((int)skillType, __result));
        }
    }
}
