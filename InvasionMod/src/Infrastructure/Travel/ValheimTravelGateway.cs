/*
 * Answers the travel port from the running game and Steam: whether a local player exists, the
 * local Steam ID and network version, and whether matchmaking is up. Probe reads a lobby's server
 * data into a DestinationStatus and packs the join data as an untyped token. TryJoin takes that
 * kind of token and starts the join from the start menu.
 */
using InvasionMod.Core.Application.Ports;
using Steamworks;

namespace InvasionMod.Infrastructure.Travel
{
    internal sealed class ValheimTravelGateway : ITravelGateway
    {
        public bool InWorld => Player.m_localPlayer != null;

        public ulong LocalUserId => SteamUser.GetSteamID().m_SteamID;

        public int LocalNetworkVersion => (int)global::Version.m_networkVersion;

        public bool MatchmakingReady => ZSteamMatchmaking.instance != null;

        public DestinationStatus Probe(ulong lobby)
        {
            ZSteamMatchmaking? matchmaking = ZSteamMatchmaking.instance;
            if (matchmaking == null)
            {
                return DestinationStatus.Offline;
            }

            ServerData serverData = matchmaking.GetLobbyServerData(new CSteamID(lobby));
            ServerMatchmakingData data = serverData.m_matchmakingData;

            // An invalid record and one not marked online both return Offline, the same value used
            // when matchmaking is unavailable.
            if (!data.IsValid || !data.m_onlineStatus.IsOnline())
            {
                return DestinationStatus.Offline;
            }

            return new DestinationStatus(
                online: true,
                networkVersion: (int)data.m_networkVersion,
                isPasswordProtected: data.m_isPasswordProtected,
                serverName: data.m_serverName,
                playerCount: (int)data.m_playerCount,
                playerLimit: (int)data.m_playerLimit,
                joinType: serverData.m_joinData.m_type.ToString(),
                joinToken: serverData.m_joinData);
        }

        public bool TryJoin(object joinToken)
        {
            FejdStartup startup = FejdStartup.instance;
            if (startup == null)
            {
                return false;
            }

            // A token of any other type becomes ServerJoinData.None instead of throwing. False is
            // returned only when the start menu doesn't exist.
            startup.m_joinServer = joinToken is ServerJoinData data ? data : ServerJoinData.None;
            startup.JoinServer();
            return true;
        }
    }
}
