using System.Reflection.Emit;
using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Patches;

// Stat cap while in an invasion: the local character's skill levels are
// capped when read, food that does not count under the cap is taken out of
// the totals, and guardian powers beyond the cap are refused.


[HarmonyPatch(typeof(Skills), "GetSkillLevel")]
internal static class Skills_GetSkillLevel_Cap
{
    // El resultado se topa y se redondea hacia abajo. Solo afecta al jugador
    // local.
    private static void Postfix(Skills __instance, Skills.SkillType skillType, ref float __result)
    {
        // Other characters' skills, and any Skills without a player, are read uncapped.
        if (__instance.m_player == null || __instance.m_player != Player.m_localPlayer)
        {
            return;
        }

        // The floor applies to whatever CapSkill returns, for example 12.8 becomes 12.
        __result = UnityEngine.Mathf.Floor(ModServices.StatCaps.CapSkill((int)skillType, __result));
    }
}

// Las comidas que no cuentan bajo el tope se restan de la salud, la stamina
// y el eitr totales.
[HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
internal static class Player_GetTotalFoodValue_Cap
{
    private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
    {
        // With no cap active, or for other players, the totals are left untouched.
        if (__instance != Player.m_localPlayer || !ModServices.StatCaps.IsActive)
        {
            return;
        }

        try
        {
            foreach (Player.Food food in __instance.m_foods)
            {
                if (!ModServices.StatCaps.FoodCounts(food?.m_item?.m_shared?.m_name))
                {
                    // For example, a food with 30 health that does not count lowers hp by 30.
                    hp -= food.m_health;
                    stamina -= food.m_stamina;
                    eitr -= food.m_eitr;
                }
            }
        }
        catch (System.Exception ex)
        {
            ModServices.Log.Error("No se pudo aplicar el tope a la comida: " + ex);
        }
    }
}


// Las dos puertas del poder de guardian: al empezarlo y al activarlo.
[HarmonyPatch(typeof(Player), "StartGuardianPower")]
internal static class Player_StartGuardianPower_Cap
{
    private static bool Prefix(Player __instance, ref bool __result)
    {
        if (__instance != Player.m_localPlayer)
        {
            return true;
        }

        string powerName = __instance.GetGuardianPowerName();
        // An empty power name lets the game handle the call.
        if (string.IsNullOrEmpty(powerName) || ModServices.StatCaps.CanUseGuardianPower(powerName))
        {
            return true;
        }

        // Only this gate notifies; the activate gate refuses silently.
        ModServices.StatCaps.NotifyPowerBlocked(powerName);
        __result = false;
        return false;
    }
}


[HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
internal static class Player_ActivateGuardianPower_Cap
{
    private static bool Prefix(Player __instance, ref bool __result)
    {
        // Unlike the start gate, the name is passed to CanUseGuardianPower without an empty check.
        if (__instance != Player.m_localPlayer
            || ModServices.StatCaps.CanUseGuardianPower(__instance.GetGuardianPowerName()))
        {
            return true;
        }

        __result = false;
        return false;
    }
}


// Al subir de nivel, el host con visitantes conectados reenvia el tope.
[HarmonyPatch(typeof(Player), "OnSkillLevelup")]
internal static class Player_OnSkillLevelup_RefreshCap
{
    private static void Postfix(Player __instance)
    {
        try
        {
            // Only the host's own level-ups with at least one remote peer trigger a refresh.
            if (__instance == Player.m_localPlayer && ModServices.Session.IsHost && ModServices.Session.RemotePeerCount > 0)
            {
                ModServices.WorldOpen.Refresh();
            }
        }
        catch (System.Exception ex)
        {
            ModServices.Log.Error("No se pudo reenviar el tope al subir de nivel: " + ex);
        }
    }
}


// Publish the world's data once the Steam lobby has been created.
[HarmonyPatch(typeof(ZSteamMatchmaking), "OnLobbyCreated")]
internal static class ZSteamMatchmaking_OnLobbyCreated_PublishData
{
    private static void Postfix(Steamworks.LobbyCreated_t data, bool ioError)
    {
        // Data is published only when the lobby was created without an I/O error.
        if (!ioError)
        {
            ModServices.LobbyPublisher.Publish();
        }
    }
}
