/*
 * After the local player dies, ReturnHome is asked to schedule the trip back with the killer's
 * titled name. The death is then reported from the last hit: the host runs HostDeath with its own
 * peer id, while a client sends it through Deaths. Each step is wrapped so the game's own death
 * handling still runs if one fails.
 */
using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Patches
{
    // Todo el procesamiento en try/catch: una excepcion aca no debe romper el flujo nativo de muerte.
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class Player_OnDeath_ReturnHome
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;

                ModServices.ReturnHome.RequestAfterDeath(TitledKiller(__instance.m_lastHit));

                string killerName;
                // A killer of 0 means no player peer could be found, and killerName then stays
                // empty.
                long killer = KillerPeer(__instance.m_lastHit, out killerName);
                if (ModServices.Session.IsHost)
                {
                    // Falls back to 0 when ZNet is already gone.
                    long hostPeer = ZNet.instance != null ? ZNet.GetUID() : 0;
                    ModServices.HostDeath.Execute(__instance.GetPlayerName(), killer, hostPeer, killerName);
                }
                else
                {
                    ModServices.Deaths.ReportLocalDeath(__instance.GetPlayerName(), killer);
                }
            }
            catch (System.Exception e)
            {
                ModServices.Log.Error("DeathPatches: fallo al procesar la muerte, se sigue igual: " + e);
            }
        }

        // Nombre con titulo del jugador que mato, si lo mato un jugador.
        private static string TitledKiller(HitData hit)
        {
            try
            {
                // Returns null for a null hit and for any attacker that is not a Player, so only
                // player killers get a titled name.
                return hit?.GetAttacker() is Player attacker
                    ? Infrastructure.Valheim.CovenantTag.TitledName(attacker)
                    : null;
            }
            catch (System.Exception e)
            {
                ModServices.Log.Warning("DeathPatches: no se pudo leer el titulo del que mato: " + e.Message);
                return null;
            }
        }

        private static long KillerPeer(HitData hit, out string name)
        {
            name = string.Empty;
            if (hit == null) return 0;

            if (hit.GetAttacker() is Player attacker)
            {
                name = attacker.GetPlayerName();
                // The owner of the attacker's ZDO is used as the peer id, but only when the
                // network view, the ZDO and a non-zero owner are all present.
                if (attacker.m_nview != null && attacker.m_nview.GetZDO() != null && attacker.m_nview.GetZDO().GetOwner() != 0)
                    return attacker.m_nview.GetZDO().GetOwner();
            }

            // Otherwise, the hit's stored attacker id is used only for player hits that carry one;
            // any other case gives 0.
            if (hit.m_hitType != HitData.HitType.PlayerHit || hit.m_attacker.IsNone()) return 0;
            return hit.m_attacker.UserID;
        }
    }
}
