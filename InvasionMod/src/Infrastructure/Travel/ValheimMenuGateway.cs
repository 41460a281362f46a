using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Infrastructure.Travel
{
    internal sealed class ValheimMenuGateway : IMenuGateway
    {
        public void LeaveWorld()
        {
            // Salir por el camino del juego nos deja de vuelta en el panel de inicio.
            Game.instance?.Logout(true, true);
        }

        /// <summary>
        /// Muestra el motivo en el panel de conexión fallida del juego.
        /// </summary>
        public bool TryShowConnectionError(string message)
        {
            FejdStartup startup = FejdStartup.instance;
            if (startup == null)
            {
                return false;
            }

            // Returns false only when there is no start menu. True means the message was written
            // to the game's failure panel.
            startup.m_connectionFailedPanel.SetActive(true);
            startup.m_connectionFailedError.text = message;
            return true;
        }
    }
}
