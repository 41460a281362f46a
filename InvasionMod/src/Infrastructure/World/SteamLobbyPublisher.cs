/*
 * On the host only, writes the mod's world state into the host's Steam lobby as key-value data.
 * Active is "1" only when the session marks the world open and creative mode has not been used.
 * The password, fingerprint and creative callbacks are optional and fall back to an empty string
 * or false. After writing, a summary is logged that includes every key except the password.
 */
using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Discovery;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Infrastructure.World
{
    /// <summary>
    /// Publica en el lobby de Steam el estado del mundo para el mod: si acepta
    /// invasiones, la version, el rango, la contrasena, la huella de mods y el modo creativo.</summary>
    internal sealed class SteamLobbyPublisher : IWorldLobbyPublisher
    {
        private readonly VisitSession _session;
        private readonly ISessionContext _context;
        private readonly IWorldProgressSource _world;
        /// <summary>
        /// The three callbacks may be null; Publish then writes an empty string or treats creative
        /// as unused.
        /// </summary>
        private readonly Func<string> _password;
        private readonly Func<string> _fingerprint;
        private readonly Func<bool> _creativeUsed;
        private readonly string _version;
        private readonly IModLogger _log;

        public SteamLobbyPublisher(
            VisitSession session,
            ISessionContext context,
            IWorldProgressSource world,
            string version,
            Func<string> password,
            Func<string> fingerprint,
            Func<bool> creativeUsed,
            IModLogger log)
        {
            // Only log is rejected when null here.
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _session = session;
            _context = context;
            _world = world;
            _version = version;
            _password = password;
            _fingerprint = fingerprint;
            _creativeUsed = creativeUsed;
        }

        public void Publish()
        {
            // Clients return without writing anything.
            if (!_context.IsHost) return;

            var matchmaking = ZSteamMatchmaking.m_instance;
            // Without a matchmaking instance there is no lobby to write to.
            if (matchmaking == null) return;

            var lobby = matchmaking.m_myLobby;
            var creative = _creativeUsed != null && _creativeUsed();
            // Example: an open world where creative was used publishes Active "0" and CreativeUsed
            // "1".
            var active = _session.WorldOpen && !creative;
            var tier = _world.ReadTier();
            var password = _password != null ? _password() : string.Empty;
            var fingerprint = _fingerprint != null ? _fingerprint() : string.Empty;

            Steamworks.SteamMatchmaking.SetLobbyData(lobby, LobbyKeys.Active, active ? "1" : "0");
            Steamworks.SteamMatchmaking.SetLobbyData(lobby, LobbyKeys.Version, _version);
            // The tier goes out as its integer string; only the log line turns it into a name.
            Steamworks.SteamMatchmaking.SetLobbyData(lobby, LobbyKeys.Tier, tier.ToString());
            Steamworks.SteamMatchmaking.SetLobbyData(lobby, LobbyKeys.Password, password);
            Steamworks.SteamMatchmaking.SetLobbyData(lobby, LobbyKeys.Mods, fingerprint);
            Steamworks.SteamMatchmaking.SetLobbyData(lobby, LobbyKeys.CreativeUsed, creative ? "1" : "0");

            // The password is the one published key left out of this line.
            _log.Info(
                "Lobby de Steam (" + lobby.m_SteamID + ") actualizado: "
                + LobbyKeys.Active + "=" + active + ", "
                + LobbyKeys.Version + "=" + _version + ", "
                + LobbyKeys.Tier + "=" + TierScale.Name(tier) + ", "
                + LobbyKeys.Mods + "=" + fingerprint + ", "
                + LobbyKeys.CreativeUsed + "=" + creative);
        }
    }
}
