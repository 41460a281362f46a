using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Infrastructure.World
{
    /// <summary>
    /// Publica en el lobby de Steam el estado del mundo para el mod: si acepta
    /// invasiones, la version, el rango, la contrasena, la huella de mods y el modo creativo.</summary>
    internal sealed class SteamLobbyPublisher : IWorldLobbyPublisher
    {
        private const string ActiveKey = "invasionmod_active";
        private const string VersionKey = "invasionmod_version";
        private const string TierKey = "invasionmod_tier";
        private const string PasswordKey = "invasionmod_password";
        private const string FingerprintKey = "invasionmod_mods";
        private const string CreativeKey = "invasionmod_creative";

        private readonly VisitSession _session;
        private readonly ISessionContext _context;
        private readonly IWorldProgressSource _world;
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
            if (!_context.IsHost) return;

            var matchmaking = ZSteamMatchmaking.m_instance;
            if (matchmaking == null) return;

            var lobby = matchmaking.m_myLobby;
            var creative = _creativeUsed != null && _creativeUsed();
            var active = _session.WorldOpen && !creative;
            var tier = _world.ReadTier();
            var password = _password != null ? _password() : string.Empty;
            var fingerprint = _fingerprint != null ? _fingerprint() : string.Empty;

            Steamworks.SteamMatchmaking.SetLobbyData(lobby, ActiveKey, active ? "1" : "0");
            Steamworks.SteamMatchmaking.SetLobbyData(lobby, VersionKey, _version);
            Steamworks.SteamMatchmaking.SetLobbyData(lobby, TierKey, tier.ToString());
            Steamworks.SteamMatchmaking.SetLobbyData(lobby, PasswordKey, password);
            Steamworks.SteamMatchmaking.SetLobbyData(lobby, FingerprintKey, fingerprint);
            Steamworks.SteamMatchmaking.SetLobbyData(lobby, CreativeKey, creative ? "1" : "0");

            _log.Info(
                "Lobby de Steam (" + lobby.m_SteamID + ") actualizado: "
                + ActiveKey + "=" + active + ", "
                + VersionKey + "=" + _version + ", "
                + TierKey + "=" + TierScale.Name(tier) + ", "
                + FingerprintKey + "=" + fingerprint + ", "
                + CreativeKey + "=" + creative);
        }
    }
}
