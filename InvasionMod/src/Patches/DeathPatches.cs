using System;
using HarmonyLib;
using InvasionMod;
using InvasionMod.Composition;
using InvasionMod.Core.Application.UseCases;
using InvasionMod.Core.Domain.Net;
using UnityEngine;

namespace InvasionMod.Patches;

[HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
internal static class Player_OnDeath_ReturnHome
{
    private static void Postfix(Player __instance)
    {
        try
        {
            // OnDeath fires for every player this peer sees, so only the local player's death
            // triggers a return and a report.
            if (__instance != Player.m_localPlayer) return;

            // The return home is requested before the report, so a failure while reporting still
            // sends the player home.
            ModServices.ReturnHome.Request(ReturnHomeReason.Death);

            string killerName;
            long killerPeer = KillerPeer(__instance.m_lastHit, out killerName);

            // The host settles its own death locally, while a client reports its death to others.
            if (ModServices.Session.IsHost)
            {
                // Without a ZNet instance the own peer id is 0, the same value that means no
                // killer.
                long ownPeer = ZNet.instance != null ? ZNet.GetUID() : 0L;
                ModServices.HostDeath.Execute(__instance.GetPlayerName(), killerPeer, ownPeer,
                                              killerName);
            }
            else
            {
                ModServices.Deaths.ReportLocalDeath(__instance.GetPlayerName(), killerPeer);
            }
        }
        catch (Exception e)
        {
            ModServices.Log.Error(
                "DeathPatches: fallo al procesar la muerte, se sigue igual: " + e);
        }
    }

    // The reward goes to the player whose hit was the last one. The owner of the
    // attacker's ZDO names that peer; failing that, a player hit carries the
    // attacker's user id. Anything else returns 0: there is no player to pay.
    private static long KillerPeer(HitData hit, out string name)
    {
        name = string.Empty;
        if (hit == null) return 0L;

        // An attacker that is not a Player falls through to the hit type check below.
        Player attacker = hit.GetAttacker() as Player;
        if (attacker != null)
        {
            name = attacker.GetPlayerName();
            ZDO zdo = attacker.m_nview != null ? attacker.m_nview.GetZDO() : null;
            // An owner of 0 means no peer, so the user id carried by the hit is tried next.
            if (zdo != null && zdo.GetOwner() != 0L) return zdo.GetOwner();
        }

        if (hit.m_hitType != HitData.HitType.PlayerHit || hit.m_attacker.IsNone())
            return 0L;

        return hit.m_attacker.UserID;
    }
}

// The keep is decided in the CreateTombStone prefix and read back in the
// UnequipAllItems patch, so equipment stays on the local player only during this call.
[HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
internal static class Player_CreateTombStone_KeepEquipment
{
    /// <summary>
    /// Active is only true between this prefix and the finalizer, so the UnequipAllItems patch
    /// keeps gear only during a tombstone.
    /// </summary>
    internal static bool Active;

    private static void Prefix(Player __instance)
    {
        try
        {
            Active = __instance == Player.m_localPlayer
                     && ModServices.ReturnHome.KeepsEquipmentOnDeath;
        }
        catch (Exception e)
        {
            // On any doubt the game's normal drop happens, and gear is never kept by mistake.
            Active = false;
            ModServices.Log.Error(
                "DeathPatches: no se pudo decidir si el invasor conserva el equipo: " + e);
        }
    }

    /// <summary>
    /// The finalizer runs even when CreateTombStone throws, so Active is never left true; the
    /// exception is passed on unchanged.
    /// </summary>
    private static Exception Finalizer(Exception __exception)
    {
        Active = false;
        return __exception;
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
internal static class Humanoid_UnequipAllItems_KeepEquipment
{
    private static bool Prefix(Humanoid __instance)
    {
        // Returning false skips the unequip, so the gear stays on the player instead of going into
        // the tombstone.
        return !(Player_CreateTombStone_KeepEquipment.Active && __instance == Player.m_localPlayer);
    }
}
