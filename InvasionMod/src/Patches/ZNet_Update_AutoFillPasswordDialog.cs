/*
 * On each network update while AutoFill is on and the game's password dialog is showing, takes a
 * password from the password store, puts it into the dialog's text field and submits it. Nothing
 * happens when the store returns an empty value; if the dialog has no text field, a warning is
 * logged and the password has to be typed by hand. Errors are logged and never thrown.
 */
using HarmonyLib;
using System;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Access;

namespace InvasionMod.Patches
{
    [HarmonyPatch(typeof(ZNet), "Update")]
    internal static class ZNet_Update_AutoFillPasswordDialog
    {
        private static void Postfix(ZNet __instance)
        {
            if (!ModServices.Settings.AutoFill) return;

            try
            {
                ZNet instance = __instance;
                if (instance == null || instance.m_passwordDialog == null || !ZNet.IsPasswordDialogShowing()) return;

                // The store is read only after the dialog check passes, so it is not read on
                // frames without a dialog.
                string password = ModServices.Passwords.Take();
                if (string.IsNullOrEmpty(password)) return;

                TMPro.TMP_InputField field = instance.m_passwordDialog.GetComponentInChildren<TMPro.TMP_InputField>();

                if (field == null)
                {
                    ModServices.Log.Warning("El dialogo de clave abrio pero no tiene campo de texto, no se puede autocompletar. Hay que escribirla a mano.");
                    return;
                }

                // Pone la clave y aprieta Enter.
                field.text = password;
                field.Select();
                // OnSubmit with the current event system submits the field as Enter would, so the
                // dialog goes on without user input.
                field.OnSubmit(new BaseEventData(EventSystem.current));
                ModServices.Log.Info("Clave completada sola, el visitante no la escribe.");
            }
            catch (Exception ex)
            {
                ModServices.Log.Error("No se pudo completar la clave sola: " + ex);
            }
        }
    }
}
