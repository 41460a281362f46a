using HarmonyLib;
using InvasionMod.Composition;

namespace InvasionMod.Patches;

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class Character_RPC_Damage_ProtectReturning
{
    // Devolver false anula el dano al jugador local mientras vuelve a casa
    // protegido.
    private static bool Prefix(Character __instance)
    {
        // If the check throws, the damage goes through rather than being blocked.
        try
        {
            // Other characters always take damage; the local player takes none only while
            // protected.
            return __instance != Player.m_localPlayer || !ModServices.ReturnHome.IsProtected;
        }
        catch (System.Exception ex)
        {
            ModServices.Log.Error("VictoryPatches: no se pudo revisar el dano al invasor: " + ex);
            return true;
        }
    }
}
