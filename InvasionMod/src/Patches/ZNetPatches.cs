/*
 * Connects the mod's network messages to its services and adjusts password handling and PvP. After
 * ZNet wakes, one callback per message type is registered. The named handlers add the local UID or
 * the server peer id where a service needs them, and they catch and log their own exceptions.
 * Three patches draw on a pending trip password through Passwords.Take: the client handshake, the
 * typed-password handler and a per-frame fill of the password dialog, each applying it only when
 * AutoFill is on. Under ForceCommunity a platform-supplied password is cleared, and SetPVP is
 * forced on while PvP is forced.
 */
using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Infrastructure.Net;
using InvasionMod.Infrastructure.Valheim;

namespace InvasionMod.Patches;

[HarmonyPatch(typeof(ZNet), "Awake")]
internal static class ZNet_Awake_RegisterRpc
{
    /// <summary>
    /// The callbacks are passed by position, so their order here has to match the parameter list of
    /// InvasionModNet.Register.
    /// </summary>
    private static void Postfix()
    {
        InvasionModNet.Register(
            forced => ModServices.ManualPvp.ApplyRemoteToggle(forced),
            OnGate,
            OnHostDied,
            OnPlayerDied,
            OnInvaderPact,
            OnInvaderArrived,
            OnInvasionState,
            OnSpawnAnchor,
            OnVisitorReport,
            OnExpelled,
            OnNewPeer);
    }

    private static void OnHostDied(long sender, string hostName, long killer)
    {
        try
        {
            // Without a network instance the local UID is passed as 0 instead of the call failing.
            long myUid = ZNet.instance != null ? ZNet.GetUID() : 0L;

            // The server peer id from InvasionModNet goes along with the sender, so the service
            // can compare the two.
            ModServices.ReturnHome.OnHostDied(
                sender, InvasionModNet.ServerPeerId, myUid, killer, hostName);
        }
        catch (System.Exception ex)
        {
            ModServices.Log.Error("El handler de la muerte del host fallo: " + ex);
        }
    }

    private static void OnExpelled(long sender, string reason)
    {
        try
        {
            // La razon puede llegar como clave de idioma: se traduce aca.
            if (Localization.instance != null && !string.IsNullOrEmpty(reason))
            {
                reason = Localization.instance.Localize(reason);
            }

            // Localization happens before handing off, so the service receives display text.
            ModServices.ReturnHome.OnExpelled(
                sender, InvasionModNet.ServerPeerId, reason);
        }
        catch (System.Exception ex)
        {
            ModServices.Log.Error("El handler de la expulsion fallo: " + ex);
        }
    }

    private static void OnPlayerDied(long sender, string playerName, long killer)
    {
        try
        {
            long myUid = ZNet.instance != null ? ZNet.GetUID() : 0L;

            // The reward runs before and outside the inner try, so a pact failure cannot cancel
            // it.
            string reward = ModServices.KillReward.Execute(sender, myUid, killer);

            // El pacto se procesa aparte: si falla, el aviso de muerte sale igual.
            string pact = null;
            string titledKiller = null;

            try
            {
                // Either source marking the sender as an invader is enough.
                bool victimWasInvader =
                    ModServices.Visit.IsInvaderPeer(sender) ||
                    InvaderTag.IsInvaderPeer(sender);

                pact = ModServices.Covenants.OnPlayerDied(sender, myUid, killer, playerName, victimWasInvader);

                // Solo si el que envia es invasor se nombra al asesino con su titulo.
                if (victimWasInvader)
                {
                    // titledKiller stays null when the victim was not an invader or this block
                    // threw, and that null is passed to the welcome service below.
                    titledKiller = CovenantTag.TitledName(CovenantTag.FindPlayer(killer));

                    CovenantAura.OnInvaderSlain(killer);
                }
            }
            catch (System.Exception ex)
            {
                ModServices.Log.Error("No se pudo procesar el pacto en un aviso de muerte: " + ex);
            }
            // Reward and pact text are merged into one notice; pact is still null here if its
            // processing threw.
            ModServices.Deaths.OnPlayerDied(sender, myUid, playerName,
                Core.Application.UseCases.CovenantProgress.Join(reward, pact));

            ModServices.WelcomeInvader.OnPlayerDied(sender, titledKiller);
        }
        catch (System.Exception ex)
        {
            ModServices.Log.Error("El handler del aviso de muerte fallo: " + ex);
        }
    }

    private static void OnInvaderPact(long sender, int covenantBadge)
    {
        // Handled on one line but, like the others, any exception is caught and logged with the
        // sender.
        try { ModServices.WelcomeInvader.OnInvaderPact(sender, covenantBadge); }
        catch (System.Exception ex)
        { ModServices.Log.Error("No se pudo procesar el pacto del invasor " + sender + ": " + ex); }
    }

    private static void OnInvaderArrived(long sender, int characterTier)
    {
        try
        {
            // PlayerName never throws, so an unknown peer is still announced, with an empty name.
            ModServices.WelcomeInvader.OnInvaderAnnounced(
                sender, PlayerName(sender), characterTier);
        }
        catch (System.Exception ex)
        {
            ModServices.Log.Error("No se pudo procesar la llegada del invasor " + sender + ": " + ex);
        }
    }

    private static void OnInvasionState(long sender, bool active)
    {
        try
        {
            ModServices.InvasionPvp.OnInvasionState(
                active, sender, InvasionModNet.ServerPeerId, ModServices.Session.IsHost);
        }
        catch (System.Exception ex)
        {
            ModServices.Log.Error("El handler del estado de invasion fallo: " + ex);
        }
    }

    private static void OnSpawnAnchor(long sender, Core.Domain.Spawn.SpawnPoint host)
    {
        try
        {
            // A fresh random angle between 0 and 2π radians is drawn for each received anchor and
            // passed with the host point.
            float angle = UnityEngine.Random.Range(0f, (float)System.Math.PI * 2f);

            ModServices.InvaderSpawn.ReceiveAnchor(
                sender, InvasionModNet.ServerPeerId, host, angle);
        }
        catch (System.Exception ex)
        {
            ModServices.Log.Error("El handler de la posicion del host fallo: " + ex);
        }
    }

    private static void OnGate(long sender, int tier, Core.Domain.Progression.HostSkills hostSkills)
    {
        try
        {
            // OnGateAccepted corre solo cuando el veredicto es aceptado.
            Core.Domain.Net.GateAuthorityVerdict verdict =
                ModServices.GateReceiver.Execute(tier, hostSkills, sender, InvasionModNet.ServerPeerId);

            if (verdict == Core.Domain.Net.GateAuthorityVerdict.Accepted)
            {
                ModServices.Compliance.OnGateAccepted();
            }
        }
        catch (System.Exception ex)
        {
            ModServices.Log.Error("El handler del tope de progresion fallo: " + ex);
        }
    }

    private static void OnNewPeer(long peer)
    {
        // Send current data from this host to the new peer.
        try
        {
            // The anchor is sent in its own try, so if it fails, the visitor check and welcome
            // still run.
            ModServices.InvaderSpawn.SendAnchor(peer);
        }
        catch (System.Exception ex)
        {
            ModServices.Log.Error("No se pudo mandar la posicion del host al peer " + peer + ": " + ex);
        }

        try
        {
            // VisitorCheck comes first; if it throws, WelcomeInvader is skipped for this peer.
            ModServices.VisitorCheck.OnPeerConnected(peer);
            ModServices.WelcomeInvader.OnPeerConnected(peer);
        }
        catch (System.Exception ex)
        {
            ModServices.Log.Error("No se pudo procesar la entrada del peer " + peer + ": " + ex);
        }
    }

    private static void OnVisitorReport(long sender, Core.Domain.Net.VisitorReport report)
    {
        try
        {
            ModServices.VisitorCheck.OnReport(sender, report);
        }
        catch (System.Exception ex)
        {
            ModServices.Log.Error("No se pudo procesar el reporte del peer " + sender + ": " + ex);
        }
    }

    // Nombre del personaje de un peer. Jamas lanza: si no se puede leer,
    // devuelve un nombre vacio.
    private static string PlayerName(long peer)
    {
        try { return ZNet.instance?.GetPeer(peer)?.m_playerName ?? string.Empty; }
        catch (System.Exception ex)
        {
            ModServices.Log.Warning("No se pudo leer el nombre del peer " + peer + ": " + ex.Message);
            return string.Empty;
        }
    }
}


[HarmonyPatch(typeof(ZNet), "RPC_ClientHandshake")]
internal static class ZNet_RPC_ClientHandshake_UseTripPassword
{
    /// <summary>
    /// __state hands the password in place before this handshake to the postfix.
    /// </summary>
    private static void Prefix(bool __1, out string __state)
    {
        // __1 is HasPassword.
        __state = FejdStartup.ServerPassword;

        string trip = ModServices.Passwords.Take();

        // The trip replaces the static password only with AutoFill on, a server that asked for one
        // and a non-empty trip; otherwise the saved value stays.
        if (!ModServices.Settings.AutoFill || !__1 || string.IsNullOrEmpty(trip))
        {
            return;
        }

        FejdStartup.ServerPassword = trip;
        ModServices.Log.Info("Clave del mundo contestada sola: el invasor no la escribe.");
    }

    /// <summary>
    /// Runs even when the prefix changed nothing, and then writes back the same value.
    /// </summary>
    private static void Postfix(string __state)
    {
        // Se devuelve la clave anterior para que el siguiente mundo no entre
        // con la clave de este.
        FejdStartup.ServerPassword = __state;
    }
}


[HarmonyPatch(typeof(ZNet), "OnPasswordEntered")]
internal static class ZNet_OnPasswordEntered_UseConfigPassword
{
    /// <summary>
    /// __0 is the entered text; replacing it by ref changes what the original method receives.
    /// </summary>
    private static void Prefix(ref string __0)
    {
        // Si hay un trip pendiente, se usa en lugar de lo escrito. Es de un
        // solo uso.
        if (!ModServices.Settings.AutoFill)
        {
            return;
        }

        string trip = ModServices.Passwords.Take();
        // A null or empty trip leaves the typed text as it is.
        if (!string.IsNullOrEmpty(trip))
        {
            __0 = trip;
        }
    }
}


[HarmonyPatch(typeof(ZNet), "Update")]
internal static class ZNet_Update_AutoFillPasswordDialog
{
    /// <summary>
    /// Runs on each network frame; the checks before Take mean a trip is drawn only while the
    /// password dialog is showing.
    /// </summary>
    private static void Postfix(ZNet __instance)
    {
        if (!ModServices.Settings.AutoFill)
        {
            return;
        }

        try
        {
            var net = __instance;
            // A missing ZNet or dialog ends this frame's work without touching the trip.
            if (net == null || net.m_passwordDialog == null)
            {
                return;
            }

            if (!ZNet.IsPasswordDialogShowing())
            {
                return;
            }

            string trip = ModServices.Passwords.Take();
            if (string.IsNullOrEmpty(trip))
            {
                return;
            }

            var input = net.m_passwordDialog.GetComponentInChildren<TMPro.TMP_InputField>();
            if (input == null)
            {
                ModServices.Log.Warning("El dialogo de clave abrio pero no tiene campo de texto, no se puede autocompletar. Hay que escribirla a mano.");
                return;
            }

            // Setting the text, selecting the field and submitting it stands in for the player
            // typing and pressing enter, so the game's own submit handling runs.
            input.text = trip;
            input.Select();
            input.OnSubmit(new UnityEngine.EventSystems.BaseEventData(UnityEngine.EventSystems.EventSystem.current));
            ModServices.Log.Info("Clave completada sola, el visitante no la escribe.");
        }
        catch (System.Exception ex)
        {
            ModServices.Log.Error("No se pudo completar la clave sola: " + ex);
        }
    }
}


[HarmonyPatch(typeof(ZNet), "RPC_ServerHandshake")]
internal static class ZNet_RPC_ServerHandshake_AlwaysAskPassword
{
    private static void Prefix(ref string __1)
    {
        // Con la comunidad forzada, una clave que llega de la plataforma se
        // borra para que el juego pida la clave del mundo.
        if (!ModServices.Settings.ForceCommunity || string.IsNullOrEmpty(__1))
        {
            return;
        }

        __1 = string.Empty;
        ModServices.Log.Info("Alguien entra con clave secreta de la plataforma: igual se le pide la clave del mundo.");
    }
}


[HarmonyPatch(typeof(Player), "SetPVP")]
internal static class Player_SetPVP_WhenForced
{
    /// <summary>
    /// This can only turn PvP on: while forced, a request to disable becomes enable; otherwise the
    /// caller's value passes unchanged.
    /// </summary>
    private static void Prefix(ref bool enabled)
    {
        if (ModServices.StatusProvider.IsPvpForced)
        {
            enabled = true;
        }
    }
}
