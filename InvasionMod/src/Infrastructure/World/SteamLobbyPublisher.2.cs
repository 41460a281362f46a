/*
 * Writes this mod's state into the Steam lobby the host created, as string key/value pairs that
 * other players can read: whether the world is open to invasions, the mod version, the world tier,
 * the password, a mod fingerprint and whether creative mode was used. Password, fingerprint and
 * creative flag come from delegates evaluated on every publish, so each call picks up their
 * current values. Publish runs after lobby creation and can be called again to refresh the data.
 */
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.Visit;
using System;
using Steamworks;

namespace InvasionMod.Infrastructure.World
{
    internal sealed class SteamLobbyPublisher : IWorldLobbyPublisher
    {
        private readonly VisitSession _session;
        private readonly ISessionContext _context;
        private readonly IWorldProgressSource _world;
        private readonly Func<string> _password;
        private readonly Func<string> _fingerprint;
        private readonly Func<bool> _creativeUsed;
        private readonly string _version;
        private readonly IModLogger _log;

        public SteamLobbyPublisher(VisitSession session, ISessionContext context, IWorldProgressSource world, string version, Func<string> password, Func<string> fingerprint, Func<bool> creativeUsed, IModLogger log)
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
            // Only the host writes lobby data, and while the matchmaking instance is absent there
            // is no lobby to write to.
            if (!_context.IsHost) return;

            ZSteamMatchmaking matchmaking = ZSteamMatchmaking.m_instance;
            if (matchmaking == null) return;

            CSteamID lobby = matchmaking.m_myLobby;
            bool creative = _creativeUsed?.Invoke() ?? false;
            // A world where creative was used is always published as inactive, even when the visit
            // session has it open.
            bool active = _session.WorldOpen && !creative;
            int tier = _world.ReadTier();
            // A missing delegate publishes an empty string rather than skipping the key, so any
            // earlier value for that key is overwritten.
            string publishedPassword = _password?.Invoke() ?? string.Empty;
            string fingerprint = _fingerprint?.Invoke() ?? string.Empty;
            SteamMatchmaking.SetLobbyData(lobby, "invasionmod_active", active ? "1" : "0");
            SteamMatchmaking.SetLobbyData(lobby, "invasionmod_version", _version);
            // The tier goes out as its number; TierScale.Name is used only for the log line.
            SteamMatchmaking.SetLobbyData(lobby, "invasionmod_tier", tier.ToString());
            SteamMatchmaking.SetLobbyData(lobby, "invasionmod_password", publishedPassword);
            SteamMatchmaking.SetLobbyData(lobby, "invasionmod_mods", fingerprint);
            SteamMatchmaking.SetLobbyData(lobby, "invasionmod_creative", creative ? "1" : "0");
            // The log line includes every published key except the password.
            _log.Info("Lobby de Steam (" + lobby.m_SteamID + $") actualizado: invasionmod_active={active}, " + $"invasionmod_version={_version}, invasionmod_tier={TierScale.Name(tier)}, invasionmod_mods={fingerprint}, " + $"invasionmod_creative={creative}");
        }
    }
}
