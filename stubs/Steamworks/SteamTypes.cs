// Stand-in for Steamworks.NET's value types: Steam ids, API call handles, the lobby call results
// and the matchmaking enums the game and the mod pass around.
namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }

        public static readonly CSteamID Nil = new CSteamID(0);

        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;

        public override bool Equals(object o) => o is CSteamID other && other.m_SteamID == m_SteamID;
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
    }

    /// <summary>The handle of an asynchronous Steam call, answered through a CallResult.</summary>
    public struct SteamAPICall_t
    {
        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }

        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);

        public override string ToString() => m_SteamAPICall.ToString();
    }

    /// <summary>The answer to SteamMatchmaking.RequestLobbyList.</summary>
    public struct LobbyMatchList_t
    {
        public uint m_nLobbiesMatching;
    }

    /// <summary>The answer to SteamMatchmaking.CreateLobby.</summary>
    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultFail = 2,
    }

    public enum ELobbyType
    {
        k_ELobbyTypeFriendsOnly = 1,
        k_ELobbyTypePublic = 2,
    }

    public enum ELobbyComparison
    {
        k_ELobbyComparisonEqual = 0,
    }

    public enum ELobbyDistanceFilter
    {
        k_ELobbyDistanceFilterDefault,
        k_ELobbyDistanceFilterWorldwide,
    }
}
