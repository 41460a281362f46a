using HarmonyLib;
using InvasionMod.Composition;
using InvasionMod.Infrastructure.Services;

namespace InvasionMod.Patches
{
    // Prefix sobre el mensaje centrado de Valheim: mientras el banner esta visible y ya cubre el aviso, el mensaje nativo se omite.
    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
    internal static class MessageHud_ShowMessage_Banner
    {
        /// <summary>
        /// Returning false skips the native message. Non-center messages, and any message while the
        /// banner is absent or hidden, still show.
        /// </summary>
        private static bool Prefix(MessageHud.MessageType type, string text)
        {
            return type != MessageHud.MessageType.Center
                || ModServices.BannerView == null
                || !ModServices.BannerView.Visible
                || !HudNotifier.IsCoveredByBanner(text);
        }
    }
}
