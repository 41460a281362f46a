/*
 * Connects the game's networking to the mod's services. A prefix on disconnect tells three
 * services that a peer left. A postfix on ZNet.Awake registers one callback per incoming mod
 * message and routes each to a handler that calls its use case. Two password patches put a pending
 * trip password in place of the one the game would send. The private handlers read the server's
 * peer id, and where needed the local peer id, at call time, pass them beside the sender, and wrap
 * their service calls in try/catch that logs and goes on.
 */
using System;
using HarmonyLib;
using InvasionMod;
using InvasionMod.Composition;
using InvasionMod.Core.Application.UseCases;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Spawn;
using InvasionMod.Infrastructure.Net;
using InvasionMod.Infrastructure.Valheim;
using UnityEngine;

namespace InvasionMod.Patches;

// ZNet.Disconnect(peer) is the single path every disconnect goes through before
// the peer is removed.
[HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
internal static class ZNet_Disconnect_InvaderLeft
{
    /// <summary>
    /// Runs before the original, while the peer is still registered. A null peer is skipped. The
    /// three services are told in this order under one guard, so an exception from an earlier one
    /// leaves the later ones untold for that peer.
    /// </summary>
    private static void Prefix(ZNetPeer peer)
    {
        try
        {
            if (peer == null) return;

            ModServices.WelcomeInvader.OnPeerLeft(peer.m_uid);
            ModServices.VisitorCheck.OnPeerLeft(peer.m_uid);
            ModServices.Expeller.OnPeerLeft(peer.m_uid);
        }
        catch (Exception e)
        {
            ModServices.Log.Error("No se pudo procesar la salida de un jugador: " + e);
        }
    }
}

[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class ZNet_Awake_RegisterRpc
{
    /// <summary>
    /// The callbacks are passed by position, so their order must match the parameters of Register.
    /// Each lambda forwards to a handler below, except the first, which hands the forced flag
    /// straight to the manual PvP service.
    /// </summary>
    private static void Postfix()
    {
        InvasionModNet.Register(
            forced => ModServices.ManualPvp.ApplyRemoteToggle(forced),
            (sender, tier, hostSkills) => OnGate(sender, tier, hostSkills),
            (sender, hostName, killer) => OnHostDied(sender, hostName, killer),
            (sender, playerName, killer) => OnPlayerDied(sender, playerName, killer),
            (sender, tier) => OnInvaderArrived(sender, tier),
            (sender, active) => OnInvasionState(sender, active),
            (sender, host) => OnSpawnAnchor(sender, host),
            (sender, report) => OnVisitorReport(sender, report),
            (sender, reason) => OnExpelled(sender, reason),
            peer => OnNewPeer(peer));
    }

    // A failure here must not escape into the game's own RPC dispatch, so every
    // handler keeps its own guard and the exception never crosses the RPC boundary.
    private static void OnHostDied(long sender, string hostName, long killer)
    {
        try
        {
            // Without a network object the local peer id is passed as 0.
            long ownPeer = ZNet.instance != null ? ZNet.GetUID() : 0L;
            // The sender and the server's id are handed over side by side. Judging the sender, and
            // what the killer id means, is left to ReturnHome.
            ModServices.ReturnHome.OnHostDied(sender, InvasionModNet.ServerPeerId, ownPeer, killer,
                                              hostName);
        }
        catch (Exception e)
        {
            ModServices.Log.Error(
                "El handler de la muerte del host fallo: " + e);
        }
    }

    private static void OnExpelled(long sender, string reason)
    {
        try
        {
            // The reason rides the wire as a localization key, so it is translated
            // here into the player's own language.
            if (Localization.instance != null && !string.IsNullOrEmpty(reason))
                reason = Localization.instance.Localize(reason);

            // The reason arrives here already localized when a localization instance exists. An
            // empty or null reason is passed on untouched.
            ModServices.ReturnHome.OnExpelled(sender, InvasionModNet.ServerPeerId, reason);
        }
        catch (Exception e)
        {
            ModServices.Log.Error(
                "El handler de la expulsion fallo: " + e);
        }
    }

    private static void OnPlayerDied(long sender, string playerName, long killer)
    {
        try
        {
            long ownPeer = ZNet.instance != null ? ZNet.GetUID() : 0L;
            // The reward is settled first because its result, the killer's name, is what gets
            // handed to the death announcement.
            string killerName = ModServices.KillReward.Execute(sender, ownPeer, killer);

            ModServices.Deaths.OnPlayerDied(sender, ownPeer, playerName, killerName);
            // The welcome service hears of the death last, after the reward and the announcement
            // have run.
            ModServices.WelcomeInvader.OnPlayerDied(sender);
        }
        catch (Exception e)
        {
            ModServices.Log.Error(
                "El handler del aviso de muerte fallo: " + e);
        }
    }

    private static void OnInvaderArrived(long sender, int characterTier)
    {
        // The name comes from the sender's peer entry. An unknown peer gives an empty name rather
        // than an exception.
        try { ModServices.WelcomeInvader.OnInvaderAnnounced(sender, PlayerName(sender), characterTier); }
        catch (Exception e)
        {
            ModServices.Log.Error(
                "No se pudo procesar la llegada del invasor " + sender + ": " + e);
        }
    }

    private static void OnInvasionState(long sender, bool active)
    {
        try
        {
            // The host flag is read at call time, so the use case can treat the same message
            // differently on host and client.
            ModServices.InvasionPvp.OnInvasionState(
                active, sender, InvasionModNet.ServerPeerId, ModServices.Session.IsHost);
        }
        catch (Exception e)
        {
            ModServices.Log.Error(
                "El handler del estado de invasion fallo: " + e);
        }
    }

    // Spreading the bodies over a ring around the host's spot keeps several invaders
    // from stacking on a single point.
    private static void OnSpawnAnchor(long sender, SpawnPoint host)
    {
        try
        {
            // The angle is uniform over a full turn in radians, and the distance lies between 100
            // and 300. Each message draws its own pair, so two invaders get different values, for
            // example 0.4 rad at 120 and 2.9 rad at 260.
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float distance = UnityEngine.Random.Range(100f, 300f);
            ModServices.InvaderSpawn.ReceiveAnchor(
                sender, InvasionModNet.ServerPeerId, host, angle, distance);
        }
        catch (Exception e)
        {
            ModServices.Log.Error(
                "El handler de la posicion del host fallo: " + e);
        }
    }

    private static void OnGate(long sender, int tier, HostSkills hostSkills)
    {
        // Read before the guard, so one value serves the whole call.
        long serverPeerId = InvasionModNet.ServerPeerId;

        try
        {
            // Only an Accepted verdict goes on to compliance. Any other verdict ends the handler
            // with nothing further done.
            if (ModServices.GateReceiver.Execute(tier, hostSkills, sender, serverPeerId)
                == GateAuthorityVerdict.Accepted)
            {
                ModServices.Compliance.OnGateAccepted();
            }
        }
        catch (Exception e)
        {
            ModServices.Log.Error(
                "El handler del tope de progresion fallo: " + e);
        }
    }

    // A peer only learns the host's spawn spot from the anchor message, so everyone
    // that connects is handed it.
    private static void OnNewPeer(long peer)
    {
        // Sending the anchor has its own guard, so a failure there still lets the visitor check
        // and the welcome service see the new peer.
        try { ModServices.InvaderSpawn.SendAnchor(peer); }
        catch (Exception e)
        {
            ModServices.Log.Error(
                "No se pudo mandar la posicion del host al peer " + peer + ": " + e);
        }

        try
        {
            ModServices.VisitorCheck.OnPeerConnected(peer);
            ModServices.WelcomeInvader.OnPeerConnected(peer);
        }
        catch (Exception e)
        {
            ModServices.Log.Error(
                "No se pudo procesar la entrada del peer " + peer + ": " + e);
        }
    }

    private static void OnVisitorReport(long sender, VisitorReport report)
    {
        try { ModServices.VisitorCheck.OnReport(sender, report); }
        catch (Exception e)
        {
            ModServices.Log.Error(
                "No se pudo procesar el reporte del peer " + sender + ": " + e);
        }
    }

    // Resolved here rather than in the announce use case: the player list only exists
    // in ZNet.
    private static string PlayerName(long peer)
    {
        // A null at any step, whether no network object, an unknown peer or no name, yields an
        // empty string.
        try { return ZNet.instance?.GetPeer(peer)?.m_playerName ?? string.Empty; }
        catch (Exception e)
        {
            // Only the exception message is logged, as a warning, and the caller goes on with an
            // empty name.
            ModServices.Log.Warning("No se pudo leer el nombre del peer " + peer + ": " + e.Message);
            return string.Empty;
        }
    }
}

// Handshake and OnPasswordEntered are the two paths that send the world password,
// so the pending trip password is substituted at the source. The handshake restores
// the original password afterwards.
[HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_ClientHandshake))]
internal static class ZNet_RPC_ClientHandshake_UseTripPassword
{
    /// <summary>
    /// __1 is the patched method's second argument, and __state carries the password in effect
    /// before the call over to the postfix. When autofill is off, that argument is false or nothing
    /// is pending, the password is left as it was.
    /// </summary>
    private static void Prefix(bool __1, out string __state)
    {
        __state = FejdStartup.ServerPassword;

        string pending = ModServices.Passwords.Take();
        if (!ModServices.Settings.AutoFill || !__1 || string.IsNullOrEmpty(pending)) return;

        // The substitute is meant to stand only for the original call. The postfix puts the
        // captured value back.
        FejdStartup.ServerPassword = pending;
        ModServices.Log.Info("Clave del mundo contestada sola: el invasor no la escribe.");
    }

    private static void Postfix(string __state)
    {
        // Restores the password the prefix captured, whether or not it was replaced.
        FejdStartup.ServerPassword = __state;
    }
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnPasswordEntered))]
internal static class ZNet_OnPasswordEntered_UseConfigPassword
{
    /// <summary>
    /// __0 is the first argument. It is replaced only when autofill is on and the pending password
    /// is not empty; otherwise the entered text goes through.
    /// </summary>
    private static void Prefix(ref string __0)
    {
        // Unlike the handshake prefix, Take is not called at all when autofill is off.
        if (!ModServices.Settings.AutoFill) return;

        string pending = ModServices.Passwords.Take();
        if (!string.IsNullOrEmpty(pending)) __0 = pending;
    }
}
