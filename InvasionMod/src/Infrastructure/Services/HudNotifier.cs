using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Tiers;
using UnityEngine;

using InvasionMod.Core.Domain.Visit;
using InvasionMod.Infrastructure.Fx;
using InvasionMod.Infrastructure.Ui;

namespace InvasionMod.Infrastructure.Services
{
    internal sealed class HudNotifier : IProgressionNotifier
    {
        private readonly InvasionBanner _banner;

        /// <summary>
        /// Mensajes del area central que el cartel ya cubre.
        /// </summary>
        private static readonly string[] CoveredByBanner =
        {
            "$msg_pvpon",
            "$msg_pvpoff",
            "$msg_youdied"
        };

        public HudNotifier(InvasionBanner banner)
        {
            _banner = banner ?? throw new ArgumentNullException(nameof(banner));
        }

        /// <summary>
        /// True si la clave es de un mensaje que el cartel ya cubre.
        /// </summary>
        public static bool IsCoveredByBanner(string text)
        {
            return Array.IndexOf(CoveredByBanner, text) >= 0;
        }

        /// <summary>
        /// Suena y muestra el cartel; si no se puede, avisa con un mensaje central.
        /// </summary>
        public void ShowBanner(Banner banner)
        {
            // The sound plays even when the banner cannot be shown.
            SynthAudio.Play(banner.Sound);

            if (!_banner.Show(banner))
            {
                // Fallback reads "Title: Subtitle". The game's own centre message is left in place
                // in this case.
                NotifyPlayer($"{banner.Title}: {banner.Subtitle}");
                return;
            }

            ClearCoveredMessage();
        }

        /// <summary>
        /// Lo que el juego escribe en el area central y el cartel ya dijo, fuera.
        /// </summary>
        /// <remarks>
        /// Solo si el texto mostrado es uno de los mensajes cubiertos.
        /// </remarks>
        private static void ClearCoveredMessage()
        {
            MessageHud hud = MessageHud.instance;
            if (hud == null || hud.m_messageCenterText == null || Localization.instance == null)
            {
                return;
            }

            foreach (string key in CoveredByBanner)
            {
                // Only an exact match with the localized text is cleared. Any other centre message
                // stays untouched.
                if (hud.m_messageCenterText.text == Localization.instance.Localize(key))
                {
                    hud.m_messageCenterText.text = string.Empty;
                    return;
                }
            }
        }

        /// <summary>
        /// Muestra el mensaje en el centro de la pantalla del jugador local.
        /// </summary>
        public void NotifyPlayer(string message)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            player.Message(MessageHud.MessageType.Center, message, 5, null, true);
        }

        // Un aviso por cada pieza retirada inundaría el HUD.
        private const float BlockedRepeatSeconds = 3f;

        /// <summary>
        /// Avisa de que se ha retirado una pieza ilegal, sin repetirse al ritmo del ataque.
        /// </summary>
        public void NotifyBlocked(string itemName, int worldTier)
        {
            float now = Time.time;
            // The same item is reported at most once every 3 s, while a different item reports at
            // once. The initial −999 lets the first notice through.
            if (itemName == _lastBlocked && now - _lastBlockedAt < BlockedRepeatSeconds)
            {
                return;
            }

            _lastBlocked = itemName;
            _lastBlockedAt = now;
            NotifyPlayer($"{itemName} cannot be brought into a world of rank {TierScale.Name(worldTier)}.");
        }

        private string? _lastBlocked;
        private float _lastBlockedAt = -999f;
    }
}
