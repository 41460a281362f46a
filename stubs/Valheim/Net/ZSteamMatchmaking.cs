// Stand-in for the game's Steam matchmaking: an open world gets a Steam lobby (public or friends
// only) holding its name, version, network version and password flag, with its owner as the game
// server; a lobby found in a search is read back as ServerData, the server's description and how to
// join it. OnLobbyCreated runs when SteamAPI.RunCallbacks delivers the new lobby.
using System.Runtime.CompilerServices;
using Steamworks;
using UnityEngine;

public class ZSteamMatchmaking
{
    public static ZSteamMatchmaking m_instance;

    public static ZSteamMatchmaking instance => m_instance;

    public CSteamID m_myLobby = CSteamID.Nil;

    private readonly CallResult<LobbyCreated_t> m_lobbyCreated;
    private bool m_registered;
    private string m_serverName;
    private bool m_password;

    private ZSteamMatchmaking()
    {
        m_lobbyCreated = CallResult<LobbyCreated_t>.Create(OnLobbyCreated);
    }

    /// <summary>Made once when the game starts.</summary>
    internal static void Initialize()
    {
        if (m_instance == null) m_instance = new ZSteamMatchmaking();
    }

    internal void RegisterServer(string name, bool password, bool isPublic)
    {
        UnregisterServer();
        m_registered = true;
        m_serverName = name;
        m_password = password;
        m_lobbyCreated.Set(SteamMatchmaking.CreateLobby(isPublic ? ELobbyType.k_ELobbyTypePublic : ELobbyType.k_ELobbyTypeFriendsOnly, 32));
    }

    internal void UnregisterServer()
    {
        m_registered = false;
        if (m_myLobby == CSteamID.Nil) return;
        SteamMatchmaking.LeaveLobby(m_myLobby);
        m_myLobby = CSteamID.Nil;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLobbyCreated(LobbyCreated_t data, bool ioError)
    {
        if (ioError || data.m_eResult != EResult.k_EResultOK)
        {
            Debug.LogWarning("Steam lobby could not be created");
            return;
        }
        var lobby = new CSteamID(data.m_ulSteamIDLobby);
        if (!m_registered)
        {
            SteamMatchmaking.LeaveLobby(lobby);
            return;
        }
        m_myLobby = lobby;
        SteamMatchmaking.SetLobbyData(lobby, "name", m_serverName);
        SteamMatchmaking.SetLobbyData(lobby, "password", m_password ? "1" : "0");
        SteamMatchmaking.SetLobbyData(lobby, "version", global::Version.GetVersionString());
        SteamMatchmaking.SetLobbyData(lobby, "networkversion", global::Version.m_networkVersion.ToString());
        SteamMatchmaking.SetLobbyGameServer(lobby, 0U, 0, SteamUser.GetSteamID());
        Debug.Log("Steam lobby " + lobby + " created for " + m_serverName);
    }

    /// <summary>A lobby's server as read from its data; not valid when the lobby is gone.</summary>
    public ServerData GetLobbyServerData(CSteamID lobbyID)
    {
        var data = new ServerData();
        if (SteamMatchmaking.GetLobbyDataCount(lobbyID) == 0) return data;
        SteamMatchmaking.GetLobbyGameServer(lobbyID, out uint _, out ushort _, out CSteamID server);
        uint.TryParse(SteamMatchmaking.GetLobbyData(lobbyID, "networkversion"), out uint networkVersion);
        data.m_matchmakingData = new ServerMatchmakingData
        {
            IsValid = true,
            m_onlineStatus = OnlineStatus.Online,
            m_serverName = SteamMatchmaking.GetLobbyData(lobbyID, "name"),
            m_networkVersion = networkVersion,
            m_isPasswordProtected = SteamMatchmaking.GetLobbyData(lobbyID, "password") == "1",
            m_playerCount = 1U,
            m_playerLimit = 10U,
        };
        data.m_joinData = new ServerJoinData(server != CSteamID.Nil ? server.m_SteamID : SteamMatchmaking.GetLobbyOwner(lobbyID).m_SteamID);
        return data;
    }
}

public enum OnlineStatus
{
    Unknown,
    Online,
    Offline,
}

public static class OnlineStatusExtensions
{
    public static bool IsOnline(this OnlineStatus status) => status == OnlineStatus.Online;
}

public class ServerData
{
    public ServerMatchmakingData m_matchmakingData = new ServerMatchmakingData();
    public ServerJoinData m_joinData = ServerJoinData.None;
}

public class ServerMatchmakingData
{
    public bool IsValid;
    public OnlineStatus m_onlineStatus = OnlineStatus.Unknown;
    public string m_serverName = string.Empty;
    public uint m_networkVersion;
    public bool m_isPasswordProtected;
    public uint m_playerCount;
    public uint m_playerLimit;
}

/// <summary>How to reach a server: through the Steam user who hosts it.</summary>
public class ServerJoinData
{
    public enum JoinType
    {
        None,
        SteamUser,
    }

    public static readonly ServerJoinData None = new ServerJoinData(0UL);

    public JoinType m_type;
    public ulong m_steamUser;

    public ServerJoinData(ulong steamUser)
    {
        m_steamUser = steamUser;
        m_type = steamUser == 0UL ? JoinType.None : JoinType.SteamUser;
    }

    public override string ToString() => m_type + " " + m_steamUser;
}
