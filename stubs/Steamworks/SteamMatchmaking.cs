// Stand-in for Steamworks.NET's SteamMatchmaking: lobbies live in a folder shared by the processes
// of this machine, so one process finds the world another opened. The folder is a setting
// (STEAM_STANDIN_LOBBIES, by default "steam-standin-lobbies" under the temp folder). Each lobby is
// one file: a header with its type, owner, owner name and game server, then one "key=value" line
// per data entry. Only the owner writes it, and the file goes when the owner leaves the lobby or
// its process ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Steamworks
{
    public static class SteamMatchmaking
    {
        private const string Extension = ".lobby";
        private static readonly Random Ids = new Random();
        private static readonly List<(string key, string value, ELobbyComparison comparison)> StringFilters =
            new List<(string, string, ELobbyComparison)>();
        private static readonly HashSet<ulong> Owned = new HashSet<ulong>();
        private static List<ulong> _lastList = new List<ulong>();

        static SteamMatchmaking()
        {
            AppDomain.CurrentDomain.ProcessExit += (_, __) =>
            {
                foreach (ulong lobby in Owned.ToArray()) LeaveLobby(new CSteamID(lobby));
            };
        }

        /// <summary>Stand-in only: the shared lobby folder, one "&lt;lobby id&gt;.lobby" file a lobby.</summary>
        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("STEAM_STANDIN_LOBBIES");
                if (string.IsNullOrEmpty(folder)) folder = Path.Combine(Path.GetTempPath(), "steam-standin-lobbies");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            ulong id = 109775240000000000UL + (ulong)Ids.Next(1, int.MaxValue);
            var lobby = new Lobby
            {
                Type = eLobbyType,
                Owner = SteamUser.GetSteamID().m_SteamID,
                OwnerName = SteamFriends.GetPersonaName(),
            };
            Save(id, lobby);
            Owned.Add(id);
            return SteamAPI.Answer(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id });
        }

        /// <summary>
        /// Stand-in only: another Steam user of this machine (another process) opens a public lobby
        /// for his world, with himself as its game server; it goes as this process's lobbies go.
        /// </summary>
        public static CSteamID CreateLobbyOf(CSteamID owner, string ownerName, IDictionary<string, string> data)
        {
            ulong id = 109775240000000000UL + (ulong)Ids.Next(1, int.MaxValue);
            var lobby = new Lobby { Type = ELobbyType.k_ELobbyTypePublic, Owner = owner.m_SteamID, OwnerName = ownerName, Server = owner.m_SteamID };
            foreach (var pair in data) lobby.Data[pair.Key] = pair.Value;
            Save(id, lobby);
            Owned.Add(id);
            return new CSteamID(id);
        }

        /// <summary>Leaving a lobby one owns removes it from the folder.</summary>
        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            if (!Owned.Remove(steamIDLobby.m_SteamID)) return;
            try { File.Delete(PathOf(steamIDLobby.m_SteamID)); }
            catch (IOException) { }
        }

        /// <summary>Only the owner may set lobby data; an empty value removes the key.</summary>
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            Lobby lobby = Load(steamIDLobby.m_SteamID);
            if (lobby == null || lobby.Owner != SteamUser.GetSteamID().m_SteamID) return false;
            if (string.IsNullOrEmpty(pchValue)) lobby.Data.Remove(pchKey);
            else lobby.Data[pchKey] = pchValue;
            Save(steamIDLobby.m_SteamID, lobby);
            return true;
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            Lobby lobby = Load(steamIDLobby.m_SteamID);
            return lobby != null && lobby.Data.TryGetValue(pchKey, out string value) ? value : string.Empty;
        }

        public static int GetLobbyDataCount(CSteamID steamIDLobby) => Load(steamIDLobby.m_SteamID)?.Data.Count ?? 0;

        /// <summary>False for a lobby that no longer exists; the data of a live one is read from its file.</summary>
        public static bool RequestLobbyData(CSteamID steamIDLobby) => File.Exists(PathOf(steamIDLobby.m_SteamID));

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => new CSteamID(Load(steamIDLobby.m_SteamID)?.Owner ?? 0);

        public static void SetLobbyGameServer(CSteamID steamIDLobby, uint unGameServerIP, ushort unGameServerPort, CSteamID steamIDGameServer)
        {
            Lobby lobby = Load(steamIDLobby.m_SteamID);
            if (lobby == null || lobby.Owner != SteamUser.GetSteamID().m_SteamID) return;
            lobby.Server = steamIDGameServer.m_SteamID;
            Save(steamIDLobby.m_SteamID, lobby);
        }

        public static bool GetLobbyGameServer(CSteamID steamIDLobby, out uint punGameServerIP, out ushort punGameServerPort, out CSteamID psteamIDGameServer)
        {
            Lobby lobby = Load(steamIDLobby.m_SteamID);
            punGameServerIP = 0;
            punGameServerPort = 0;
            psteamIDGameServer = new CSteamID(lobby?.Server ?? 0);
            return lobby != null && lobby.Server != 0;
        }

        /// <summary>Adds a key/value condition to the next RequestLobbyList.</summary>
        public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType)
        {
            StringFilters.Add((pchKeyToMatch, pchValueToMatch, eComparisonType));
        }

        /// <summary>Every lobby of this machine is near, so the distance filter keeps them all.</summary>
        public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter eLobbyDistanceFilter)
        {
        }

        /// <summary>
        /// Lists the public lobbies that pass the filters added since the last request; the count
        /// comes with the next RunCallbacks and the ids through GetLobbyByIndex.
        /// </summary>
        public static SteamAPICall_t RequestLobbyList()
        {
            var matches = new List<ulong>();
            foreach (string file in Directory.GetFiles(Folder, "*" + Extension))
            {
                if (!ulong.TryParse(Path.GetFileNameWithoutExtension(file), out ulong id)) continue;
                Lobby lobby = Load(id);
                if (lobby != null && lobby.Type == ELobbyType.k_ELobbyTypePublic && StringFilters.All(f => Passes(lobby, f))) matches.Add(id);
            }
            StringFilters.Clear();
            _lastList = matches;
            return SteamAPI.Answer(new LobbyMatchList_t { m_nLobbiesMatching = (uint)matches.Count });
        }

        public static CSteamID GetLobbyByIndex(int iLobby) =>
            new CSteamID(iLobby >= 0 && iLobby < _lastList.Count ? _lastList[iLobby] : 0);

        internal static string OwnerName(CSteamID user)
        {
            foreach (string file in Directory.GetFiles(Folder, "*" + Extension))
            {
                Lobby lobby = ulong.TryParse(Path.GetFileNameWithoutExtension(file), out ulong id) ? Load(id) : null;
                if (lobby != null && lobby.Owner == user.m_SteamID) return lobby.OwnerName;
            }
            return null;
        }

        /// <summary>A filter passes when the lobby holds that value under that key (the one comparison there is).</summary>
        private static bool Passes(Lobby lobby, (string key, string value, ELobbyComparison comparison) filter) =>
            lobby.Data.TryGetValue(filter.key, out string value) && string.Equals(value, filter.value, StringComparison.Ordinal);

        private sealed class Lobby
        {
            public ELobbyType Type;
            public ulong Owner;
            public string OwnerName = string.Empty;
            public ulong Server;
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        private static string PathOf(ulong id) => Path.Combine(Folder, id + Extension);

        private static Lobby Load(ulong id)
        {
            string[] lines;
            try { lines = File.ReadAllLines(PathOf(id)); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            var lobby = new Lobby();
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq), value = Unescape(line.Substring(eq + 1));
                switch (key)
                {
                    case "#type": Enum.TryParse(value, out lobby.Type); break;
                    case "#owner": ulong.TryParse(value, out lobby.Owner); break;
                    case "#ownername": lobby.OwnerName = value; break;
                    case "#server": ulong.TryParse(value, out lobby.Server); break;
                    default: lobby.Data[key] = value; break;
                }
            }
            return lobby;
        }

        private static void Save(ulong id, Lobby lobby)
        {
            var text = new StringBuilder();
            text.Append("#type=").Append(lobby.Type).Append('\n');
            text.Append("#owner=").Append(lobby.Owner).Append('\n');
            text.Append("#ownername=").Append(Escape(lobby.OwnerName)).Append('\n');
            text.Append("#server=").Append(lobby.Server).Append('\n');
            foreach (var pair in lobby.Data) text.Append(pair.Key).Append('=').Append(Escape(pair.Value)).Append('\n');
            string path = PathOf(id), temp = path + ".tmp";
            File.WriteAllText(temp, text.ToString());
            File.Copy(temp, path, true);
            File.Delete(temp);
        }

        private static string Escape(string value) => value.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");

        private static string Unescape(string value)
        {
            var text = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] != '\\' || i + 1 == value.Length) { text.Append(value[i]); continue; }
                char next = value[++i];
                text.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next);
            }
            return text.ToString();
        }
    }
}
