using HarmonyLib;
using InvasionMod.Composition;

namespace InvasionMod.Patches;

// OnDeath runs on every peer, host and clients alike, so the host-only check lives
// in the use case rather than here.
[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class Character_OnDeath_RecordBoss
{
    private static void Postfix(Character __instance)
    {
        // Without a zone system there is no world to record the defeat in.
        if (__instance == null || !__instance.m_boss || ZoneSystem.instance == null) return;

        // The prefab name, not the display name, identifies the boss, so the key does not depend
        // on the player's language.
        ModServices.BossDefeat.Execute(Utils.GetPrefabName(__instance.gameObject));
    }
}
