/*
 * Hand-written doubles for the ports the use cases take. Each one implements a port interface with
 * in-memory state and records calls in public lists or counters. Tests steer the next answer by
 * setting public fields or settable properties. Several doubles implement more than one port, so
 * one object can be passed wherever a fixture needs any of them. The names they build, such as "P"
 * plus a peer id or "prefab_" plus an item name, are what the tests compare against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Discovery;
using InvasionMod.Core.Domain.Inventory;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Spawn;
using InvasionMod.Core.Domain.Stash;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Tests.Core.UseCases
{
    // Small hand-written doubles of the ports the use cases are given.

    internal sealed class FakeClock : IClock
    {
        private long _frame;
        /// <summary>
        /// Time moves only when a test sets it; nothing advances it on its own.
        /// </summary>
        public float Now { get; set; }
        // Every read is a new frame, so per-frame caches never hide a change.
        public long Frame => ++_frame;
    }

    internal sealed class FakeLog : IModLogger
    {
        /// <summary>
        /// Each line is prefixed with I, W or E, so a test can tell the level from the text.
        /// </summary>
        public readonly List<string> Lines = new List<string>();
        public void Info(string message) => Lines.Add("I " + message);
        public void Warning(string message) => Lines.Add("W " + message);
        public void Error(string message) => Lines.Add("E " + message);
    }

    internal sealed class FakeContext : ISessionContext
    {
        public bool IsHost { get; set; }
        public int RemotePeerCount { get; set; }
        public bool TravelPending { get; set; }
    }

    internal sealed class FakeNotifier : IProgressionNotifier
    {
        public readonly List<string> Messages = new List<string>();
        public readonly List<Banner> Banners = new List<Banner>();
        public void NotifyPlayer(string message) => Messages.Add(message);
        /// <summary>
        /// Blocked-item notices are dropped; only plain messages and banners are recorded.
        /// </summary>
        public void NotifyBlocked(string itemName, int worldTier) { }
        public void ShowBanner(Banner banner) => Banners.Add(banner);
    }

    internal sealed class FakeTelemetry : ITelemetry
    {
        public readonly List<string> Events = new List<string>();
        /// <summary>
        /// Only the event name is kept, and every error is recorded as the same "error" entry, so
        /// tests can count events but not read their details.
        /// </summary>
        public void Event(string name, string detail) => Events.Add(name);
        public void Error(string message) => Events.Add("error");
    }

    internal sealed class FakeNetwork : INetworkGateway
    {
        public readonly List<string> Calls = new List<string>();
        public readonly List<VisitorReport> Reports = new List<VisitorReport>();
        public void BroadcastPvp(bool forced) => Calls.Add("Pvp " + forced);
        /// <summary>
        /// The gate call records only the tier; the host skills passed with it are not kept.
        /// </summary>
        public void BroadcastGate(int tier, HostSkills hostSkills) => Calls.Add("Gate " + tier);
        public void SendVisitorReport(VisitorReport report) => Reports.Add(report);
        public void BroadcastHostDied(string hostName, long killerPeer) => Calls.Add("HostDied " + hostName + " " + killerPeer);
        public void BroadcastPlayerDied(string playerName, long killerPeer) => Calls.Add("PlayerDied " + playerName + " " + killerPeer);
        public void AnnounceInvader(int characterTier, int covenantBadge) => Calls.Add("Invader " + characterTier + " " + covenantBadge);
        public void BroadcastInvasion(bool active) => Calls.Add("Invasion " + active);
        public void SendSpawnAnchor(long peer, SpawnPoint hostPosition) => Calls.Add("Anchor " + peer);
        public void SendExpelled(long peer, string reason) => Calls.Add("Expelled " + peer + " " + reason);
    }

    internal sealed class FakePlayer : IPlayerGateway
    {
        public bool HasLocalPlayer { get; set; } = true;
        public bool IsPvpEnabled { get; set; }
        public bool IsPositionPublic { get; set; }
        /// <summary>
        /// Setting PvP or position sharing just updates the property that the use case reads back.
        /// </summary>
        public void SetPvp(bool enabled) => IsPvpEnabled = enabled;
        public void SetPositionPublic(bool enabled) => IsPositionPublic = enabled;
    }

    internal sealed class FakeTiers : ITierResolver
    {
        private readonly Dictionary<string, int> _tiers = new Dictionary<string, int>();
        public FakeTiers(params (string name, int tier)[] tiers)
        {
            // If a name appears twice, the later tier overwrites the earlier one.
            foreach (var (name, tier) in tiers) _tiers[name] = tier;
        }
        /// <summary>
        /// Null and unknown names both resolve to tier 0.
        /// </summary>
        public int Resolve(string itemName) => itemName != null && _tiers.TryGetValue(itemName, out int t) ? t : 0;
        /// <summary>
        /// Each call builds a new ProgressionGate over this resolver.
        /// </summary>
        public ProgressionGate Gate() => new ProgressionGate(this);
    }

    internal sealed class FakeInventory : IInventoryGateway
    {
        public readonly List<InventoryEntry> Entries = new List<InventoryEntry>();
        public readonly List<StashedItem> Added = new List<StashedItem>();
        public readonly List<string> Unequipped = new List<string>();
        /// <summary>
        /// Room caps the total number of items ever added, not the number per call, and the default
        /// never refuses.
        /// </summary>
        public int Room = int.MaxValue;
        public int Saves;
        public bool HasLocalPlayer { get; set; } = true;
        public int Count => Entries.Count;
        public InventoryEntry Get(int index) => Entries[index];
        /// <summary>
        /// A prefab name is the entry name with a prefix, which is why stashed items show up as
        /// "prefab_bronze" in the gate tests.
        /// </summary>
        public string PrefabNameAt(int index) => "prefab_" + Entries[index].Name;
        public void Unequip(int index) => Unequipped.Add(Entries[index].Name);
        /// <summary>
        /// Removing shifts the later entries down, so an index read before a removal may point at a
        /// different entry afterwards.
        /// </summary>
        public void RemoveAt(int index) => Entries.RemoveAt(index);
        public void NotifyChanged() { }
        /// <summary>
        /// Counts profile saves, so tests can check that a sweep saves once.
        /// </summary>
        public void SaveProfile() => Saves++;
        public bool Add(StashedItem item)
        {
            if (Added.Count >= Room) return false;
            Added.Add(item);
            return true;
        }
        public FakeInventory With(string name, int quality = 1, bool equipped = false)
        {
            // Every entry has a stack of one plus the given quality and equip state, and returning
            // this lets tests chain several entries.
            Entries.Add(new InventoryEntry(name, 1, 100f, quality, 0, 0, 0, string.Empty, equipped));
            return this;
        }
    }

    internal sealed class FakeStash : IStash
    {
        public List<StashedItem> Items = new List<StashedItem>();
        public bool Refuse;
        public string Location => "stash.txt";
        public int Count => Items.Count;
        public bool Append(IReadOnlyList<StashedItem> items)
        {
            // A refused append stores nothing, which lets tests check that items stay in the
            // inventory when the stash fails.
            if (Refuse) return false;
            Items.AddRange(items);
            return true;
        }
        public bool Replace(IReadOnlyList<StashedItem> items)
        {
            // Replace keeps a copy of the list, so later changes to the caller's list do not reach
            // the stash.
            Items = items.ToList();
            return true;
        }
        /// <summary>
        /// Load hands out a copy, so a caller that changes it leaves the stash as it was.
        /// </summary>
        public IReadOnlyList<StashedItem> Load() => Items.ToList();
        public void Clear() => Items.Clear();
        public static StashedItem Item(string name) => new StashedItem { Name = name, Stack = 1 };
    }

    internal sealed class FakeGrave : IGraveGateway
    {
        public int Room;
        public readonly List<StashedItem> Buried = new List<StashedItem>();
        public IReadOnlyList<StashedItem> Bury(IReadOnlyList<StashedItem> items)
        {
            // The first Room items are buried and the rest are returned as undelivered; with Room
            // left at 0, nothing is buried.
            Buried.AddRange(items.Take(Room));
            return items.Skip(Room).ToList();
        }
    }

    internal sealed class FakePeers : IPeerDirectory, IVisitorExpeller
    {
        public readonly HashSet<long> Spawned = new HashSet<long>();
        public readonly List<long> Kicked = new List<long>();
        public readonly List<string> Expelled = new List<string>();
        public bool IsSpawned(long peer) => Spawned.Contains(peer);
        /// <summary>
        /// A peer's name is "P" followed by its id, the same form FakeEquipment uses.
        /// </summary>
        public string NameOf(long peer) => "P" + peer;
        public void Kick(long peer) => Kicked.Add(peer);
        public void Expel(long peer, string reason) => Expelled.Add(peer + ": " + reason);
    }

    internal sealed class FakeWorld : IWorldProgressSource, IWorldLobbyPublisher, IHostSkillSource
    {
        public int Tier;
        public int ReadTier() => Tier;
        public void Publish() { }
        /// <summary>
        /// Host skills are always Unknown here, whatever the tier.
        /// </summary>
        public HostSkills Read() => HostSkills.Unknown;
    }

    internal sealed class FakeSearchView : ISearchView
    {
        public string Status;
        public IReadOnlyList<WorldListing> Shown;
        public void ShowResults(IReadOnlyList<WorldListing> results, string status)
        {
            // The results are copied, so the test sees them as they were when shown.
            Shown = results.ToList();
            Status = status;
        }
        public void ShowStatus(string message) => Status = message;
    }

    internal sealed class FakeLobbies : ILobbyDirectory
    {
        public readonly Dictionary<ulong, Dictionary<string, string>> Data = new Dictionary<ulong, Dictionary<string, string>>();
        public readonly HashSet<ulong> Answered = new HashSet<ulong>();
        public Action<LobbyListResult> Pending;
        public int Requests;
        public void RequestList(int max, Action<LobbyListResult> onReceived)
        {
            Requests++;
            // Only the latest callback is kept, and Answer needs a request first, or it has
            // nothing to call.
            Pending = onReceived;
        }
        public bool RequestData(ulong lobby) => true;
        public bool HasData(ulong lobby) => Answered.Contains(lobby);
        /// <summary>
        /// The lobby has to be added first, since reading an unknown lobby throws, while a missing
        /// key reads as null.
        /// </summary>
        public string Read(ulong lobby, string key) => Data[lobby].TryGetValue(key, out string v) ? v : null;
        /// <summary>
        /// The owner is stored as the lobby id times ten, so lobby 3 has owner 30, whose name is
        /// "Owner30".
        /// </summary>
        public ulong ReadOwner(ulong lobby) => ulong.Parse(Read(lobby, "owner"));
        public string OwnerName(ulong owner) => "Owner" + owner;

        /// <summary>An open world of this mod, answering at once, with the given overrides.</summary>
        public void Add(ulong lobby, string version = "0.9.8", int tier = 2, string mods = "m1", string active = "1")
        {
            Data[lobby] = new Dictionary<string, string>
            {
                ["owner"] = (lobby * 10).ToString(), ["name"] = "W" + lobby, ["invasionmod_active"] = active,
                ["invasionmod_tier"] = tier.ToString(), ["invasionmod_version"] = version, ["invasionmod_mods"] = mods,
            };
            // The lobby is marked answered at once, so HasData is true without a separate data
            // request.
            Answered.Add(lobby);
        }
        public void Answer(params ulong[] lobbies) => Pending(new LobbyListResult(false, lobbies.Length, lobbies));
    }

    internal sealed class FakeTravel : ITravelGateway, ITravelView, IMenuGateway, IHomeWorldGateway
    {
        public bool InWorld { get; set; } = true;
        public ulong LocalUserId { get; set; } = 1;
        public int LocalNetworkVersion { get; set; } = 30;
        public bool MatchmakingReady { get; set; } = true;
        public DestinationStatus Status = new DestinationStatus(true, 30, false, "host", 1, 10, "steam", "token");
        public bool Joins = true;
        public int Left;
        public bool MenuReady = true;
        public HomeStartResult Home = HomeStartResult.Started;
        public readonly List<string> Errors = new List<string>();
        public DestinationStatus Probe(ulong lobby) => Status;
        public bool TryJoin(object joinToken) => Joins;
        public void ShowProgress(string title, string worldName, string status) { }
        public void ShowError(string worldName, string message, float seconds) => Errors.Add(message);
        public void Clear() { }
        public void CloseSearch() { }
        public void ShowSearchStatus(string message) { }
        public void LeaveWorld() => Left++;
        /// <summary>
        /// Errors are recorded only while the menu is ready, and the return value tells the caller
        /// whether the error was shown.
        /// </summary>
        public bool TryShowConnectionError(string message)
        {
            if (MenuReady) Errors.Add(message);
            return MenuReady;
        }
        public HomeStartResult TryStartHome() => Home;
    }

    internal sealed class FakeEquipment : IEquipmentSource
    {
        public readonly List<RemoteEquipment> Remotes = new List<RemoteEquipment>();
        public IReadOnlyList<RemoteEquipment> ReadRemotes() => Remotes;
        /// <summary>
        /// Each worn item sits in a slot named "slot", and the player name matches FakePeers.NameOf
        /// for the same peer.
        /// </summary>
        public void Wear(long peer, params string[] items) =>
            Remotes.Add(new RemoteEquipment(peer, "P" + peer, items.Select(i => new EquipmentSlot("slot", i)).ToList()));
    }

    internal sealed class FakeStore : ICovenantStore, IStreakStore
    {
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        public int Streak;
        public bool Available { get; set; } = true;
        public string Read(string key) => Values.TryGetValue(key, out string v) ? v : null;
        public void Write(string key, string value) => Values[key] = value;
        /// <summary>
        /// The streak read is reached only through IStreakStore, while the keyed read serves the
        /// covenant store; the two Write overloads split the same way by argument type.
        /// </summary>
        int IStreakStore.Read() => Streak;
        public void Write(int streak) => Streak = streak;
    }

    internal sealed class FakeTransport : ITelemetryTransport, ITelemetryIdentityStore
    {
        public readonly List<string> Urls = new List<string>();
        public string Body;
        public string Bearer;
        public string Saved;
        private Action<long, string> _done;
        /// <summary>
        /// Busy stays true from a Post until the test answers it. Only one request waits at a time,
        /// and a new Post replaces the stored callback.
        /// </summary>
        public bool Busy => _done != null;
        public void Post(string url, string contentType, string body, string bearer, Action<long, string> done)
        {
            Urls.Add(url);
            Body = body;
            Bearer = bearer;
            _done = done;
        }
        public void Answer(long status, string body = null)
        {
            var done = _done;
            // The callback is cleared before it runs, so it can post again without that new
            // request being wiped.
            _done = null;
            done(status, body);
        }
        public string Load() => Saved;
        public void Save(string refreshToken) => Saved = refreshToken;
        /// <summary>
        /// Load, Save and Clear keep a single refresh token in memory.
        /// </summary>
        public void Clear() => Saved = null;
    }

    internal sealed class FakeModifiers : InvasionMod.Core.Domain.World.IWorldModifiers
    {
        public readonly HashSet<string> Active = new HashSet<string>();
        public readonly HashSet<string> Marks = new HashSet<string>();
        /// <summary>
        /// Active modifiers and marks are plain sets that tests fill directly.
        /// </summary>
        public bool IsActive(string modifier) => Active.Contains(modifier);
        public bool IsMarked(string key) => Marks.Contains(key);
        public void Mark(string key) => Marks.Add(key);
    }
}
