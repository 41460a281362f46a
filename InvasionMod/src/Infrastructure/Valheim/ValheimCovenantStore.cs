/*
 * Reads and writes string values by key in the local player's custom data. Read returns null when
 * there is no player or no such key, and Write does nothing without a player.
 */
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>
    /// Custom data del jugador local, por clave.
    /// </summary>
    internal sealed class ValheimCovenantStore : ICovenantStore
    {
        public bool Available => Player.m_localPlayer != null;

        public string Read(string key)
        {
            var player = Player.m_localPlayer;
            return player != null && player.m_customData.TryGetValue(key, out var value) ? value : null;
        }

        public void Write(string key, string value)
        {
            var player = Player.m_localPlayer;
            // A null value is stored as an empty string, so a later Read returns empty rather than
            // null.
            if (player != null) player.m_customData[key] = value ?? string.Empty;
        }
    }
}
