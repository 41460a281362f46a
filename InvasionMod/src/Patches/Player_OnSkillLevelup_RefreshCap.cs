using HarmonyLib;
using InvasionMod.Composition;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(Player), "OnSkillLevelup")]
    internal static class Player_OnSkillLevelup_RefreshCap
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance == Player.m_localPlayer && ModServices.Session.IsHost && ModServices.Session.RemotePeerCount > 0)
                    ModServices.WorldOpen.Refresh();
            }
            catch (System.Exception ex)
            {
                ModServices.Log.Error("No se pudo reenviar el tope al subir de nivel: " + ex);
            }
        }
    }
}
