/*
 * Drives the main menu: it leaves the current game and shows a message in the menu's
 * connection-failed panel.
 */
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Infrastructure.Travel
{
    internal sealed class ValheimMenuGateway : IMenuGateway
    {
        public void LeaveWorld()
        {
            Game.instance?.Logout(true, true);
        }

        /// <summary>
        /// False means no main menu was available, so the caller has to report the error some other
        /// way.
        /// </summary>
        public bool TryShowConnectionError(string message)
        {
            FejdStartup startup = FejdStartup.instance;
            if (startup == null)
            {
                return false;
            }
            startup.m_connectionFailedPanel.SetActive(true);
            startup.m_connectionFailedError.text = message;
            return true;
        }
    }
}
