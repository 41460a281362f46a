/*
 * After the game totals food bonuses, subtracts the health, stamina and eitr of every food that
 * StatCaps says does not count. This runs only for the local player while caps are active, and an
 * error is logged rather than thrown.
 */
using HarmonyLib;
using InvasionMod.Composition;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class Player_GetTotalFoodValue_Cap
    {
        private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            if (__instance != Player.m_localPlayer || !ModServices.StatCaps.IsActive) return;

            try
            {
                foreach (Player.Food food in __instance.m_foods)
                {
                    // Foods that count are left in the total; everything else is subtracted below.
                    if (ModServices.StatCaps.FoodCounts(food?.m_item?.m_shared?.m_name)) continue;

                    // Example: a total of 120 hp that includes a 35 hp food which does not count
                    // becomes 85.
                    hp -= food.m_health;
                    stamina -= food.m_stamina;
                    eitr -= food.m_eitr;
                }
            }
            catch (System.Exception ex)
            {
                // Sin esto una excepcion aca revienta el HUD y el tooltip de comida.
                ModServices.Log.Error("No se pudo aplicar el tope a la comida: " + ex);
            }
        }
    }
}
