using System.Collections.Generic;
using InvasionMod.Core.Domain.Discovery;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Spawn;
using InvasionMod.Core.Domain.Stash;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.Ports
{
    /// <summary>One equipped slot, reduced to the two strings the domain reasons about.</summary>
    public readonly struct EquipmentSlot
    {
        /// <summary>
        /// No null checks; either string may be null.
        /// </summary>
        public EquipmentSlot(string slotName, string itemName)
        {
            SlotName = slotName;
            ItemName = itemName;
        }

        public string SlotName { get; }
        public string ItemName { get; }
    }

    /// <summary>
    /// One peer's equipment, translated to domain terms.
    /// </summary>
    public sealed class RemoteEquipment
    {
        public RemoteEquipment(
            long peer,
            string playerName,
            IReadOnlyList<EquipmentSlot> slots)
        {
            Peer = peer;
            PlayerName = playerName;
            Slots = slots;
        }

        public long Peer { get; }
        public string PlayerName { get; }
        public IReadOnlyList<EquipmentSlot> Slots { get; }
    }

    /// <summary>
    /// The result of a lobby browse, decoupled from Steam's callback so the callers can
    /// be exercised without Steam.
    /// </summary>
    public sealed class LobbyListResult
    {
        public LobbyListResult(
            bool ioError,
            int totalMatching,
            IReadOnlyList<ulong> lobbies)
        {
            IoError = ioError;
            TotalMatching = totalMatching;
            // A null list becomes empty, so callers can enumerate without checking.
            Lobbies = lobbies ?? System.Array.Empty<ulong>();
        }

        public bool IoError { get; }
        /// <summary>
        /// Steam's total count, which can differ from Lobbies.Count.
        /// </summary>
        public int TotalMatching { get; }
        public IReadOnlyList<ulong> Lobbies { get; }
    }

    /// <summary>
    /// What the world we want to join says about itself, as far as this machine knows.
    ///
    /// It exists so the precheck can be decided BEFORE committing to a travel.
    /// </summary>
    public readonly struct DestinationStatus
    {
        /// <summary>
        /// The default value has Online false, which makes it the Offline status.
        /// </summary>
        public DestinationStatus(
            bool online,
            int networkVersion,
            bool isPasswordProtected,
            string serverName,
            int playerCount,
            int playerLimit,
            string joinType,
            object joinToken)
        {
            Online = online;
            NetworkVersion = networkVersion;
            PasswordProtected = isPasswordProtected;
            ServerName = serverName;
            PlayerCount = playerCount;
            PlayerLimit = playerLimit;
            ServerType = joinType;
            JoinToken = joinToken;
        }

        /// <summary>The default, equal to "the world has closed".</summary>
        public static DestinationStatus Offline { get; } = default;

        /// <summary>False when the world stopped announcing itself (the host closed it).</summary>
        public bool Online { get; }

        /// <summary>The host's network version, which must match the joiner's for the join to succeed.</summary>
        public int NetworkVersion { get; }
        /// <summary>
        /// Shown and logged; the preflight goes ahead anyway.
        /// </summary>
        public bool PasswordProtected { get; }
        public string ServerName { get; }
        /// <summary>
        /// Player counts are only logged; the preflight does not check them against the limit.
        /// </summary>
        public int PlayerCount { get; }
        public int PlayerLimit { get; }
        public string ServerType { get; }

        /// <summary>What the join needs, handed back to <see cref="ITravelGateway.TryJoin"/>.</summary>
        public object JoinToken { get; }
    }

    /// <summary>The remote peers' equipment.</summary>
    public interface IEquipmentSource
    {
        IReadOnlyList<RemoteEquipment> ReadRemotes();
    }

    /// <summary>The item list a killed invader leaves behind.</summary>
    public interface IGraveGateway
    {
        IReadOnlyList<StashedItem> Bury(IReadOnlyList<StashedItem> items);
    }

    /// <summary>Starts the trip back to the player's own world.</summary>
    public interface IHomeWorldGateway
    {
        HomeStartResult TryStartHome();
    }

    /// <summary>Steam's lobby list and the data each lobby publishes.</summary>
    public interface ILobbyDirectory
    {
        /// <summary>
        /// The result arrives later, through the callback.
        /// </summary>
        void RequestList(int max, System.Action<LobbyListResult> onReceived);
        bool RequestData(ulong lobby);
        bool HasData(ulong lobby);
        string Read(ulong lobby, string key);
        ulong ReadOwner(ulong lobby);
        string OwnerName(ulong owner);
    }

    /// <summary>
    /// How the caller leaves the current world.
    /// </summary>
    public interface IMenuGateway
    {
        /// <summary>Leaves the current world.</summary>
        void LeaveWorld();

        /// <summary>
        /// Shows <paramref name="message"/> in the menu's own connection-failure
        /// dialog. False means that dialog was not in place, and the caller puts
        /// the message somewhere else instead.
        /// </summary>
        bool TryShowConnectionError(string message);
    }

    /// <summary>
    /// The travelling side of a trip, and the only place that talks to the game.
    /// The use case decides WHEN.
    /// </summary>
    public interface ITravelGateway
    {
        /// <summary>Whether we are standing in a world.</summary>
        bool InWorld { get; }

        /// <summary>
        /// Zero is read as "unknown" and skips the own-world check.
        /// </summary>
        ulong LocalUserId { get; }

        /// <summary>The game's own handshake number.</summary>
        int LocalNetworkVersion { get; }
        /// <summary>
        /// False fails a preflight at once.
        /// </summary>
        bool MatchmakingReady { get; }

        /// <summary>
        /// Asks the destination about itself WITHOUT leaving, so a closed or
        /// incompatible host is known in advance.
        /// </summary>
        DestinationStatus Probe(ulong lobby);

        /// <summary>
        /// Joins what <see cref="Probe"/> vetted, with the token it returned.
        /// </summary>
        bool TryJoin(object joinToken);
    }

    /// <summary>The overlay and messages shown while travelling.</summary>
    public interface ITravelView
    {
        /// <summary>
        /// Called again on every waiting probe to update the countdown.
        /// </summary>
        void ShowProgress(string title, string worldName, string status);
        /// <summary>
        /// The message stays for the given number of seconds.
        /// </summary>
        void ShowError(string worldName, string message, float seconds);
        void Clear();
        void CloseSearch();
        void ShowSearchStatus(string message);
    }

    /// <summary>Where the host's live numbers come from.</summary>
    public interface IHostSkillSource
    {
        HostSkills Read();
    }

    /// <summary>The peers on this connection, and the player they spawned.</summary>
    public interface IPeerDirectory
    {
        /// <summary>
        /// Polled on each check until it returns true; that moment starts the report deadline.
        /// </summary>
        bool IsSpawned(long peer);
        /// <summary>
        /// Null or empty names are shown as "A visitor".
        /// </summary>
        string NameOf(long peer);

        /// <summary>
        /// Removes the peer from the session.
        /// </summary>
        void Kick(long peer);
    }

    /// <summary>Messages to the local player.</summary>
    public interface IProgressionNotifier
    {
        /// <summary>Shows a plain notification about the mod to the local player.</summary>
        void NotifyPlayer(string message);
        void NotifyBlocked(string itemName, int worldTier);
        /// <summary>Shows a banner at a turning point of the invasion, with its sound.</summary>
        void ShowBanner(Banner banner);
    }

    /// <summary>
    /// Publishes this world's lobby data.
    /// </summary>
    public interface IWorldLobbyPublisher
    {
        void Publish();
    }

    /// <summary>Renders the search results.</summary>
    public interface ISearchView
    {
        void ShowResults(IReadOnlyList<WorldListing> results, string status);
        void ShowStatus(string message);
    }

    /// <summary>
    /// The mod's messages between host and visitors.
    /// </summary>
    public interface INetworkGateway
    {
        /// <summary>
        /// Tells peers the host's PvP state.
        /// </summary>
        void BroadcastPvp(bool forced);

        /// <summary>
        /// Announces the world's gate together with the host's skills.
        /// </summary>
        void BroadcastGate(int tier, HostSkills hostSkills);

        void SendVisitorReport(VisitorReport report);

        void BroadcastHostDied(string hostName, long killerPeer);
        void BroadcastPlayerDied(string playerName, long killerPeer);
        /// <summary>
        /// Sent by the arriving traveller, carrying his character tier and his pact badge
        /// (CovenantBadge.Code, 0 for none).
        /// </summary>
        void AnnounceInvader(int characterTier, int covenantBadge);
        /// <summary>
        /// True when an invasion starts or a newcomer joins during one; false once the last invader
        /// is gone.
        /// </summary>
        void BroadcastInvasion(bool active);

        /// <summary>
        /// The host's position, for anchoring a peer's spawn.
        /// </summary>
        void SendSpawnAnchor(long peer, SpawnPoint hostPosition);

        /// <summary>
        /// Tells the peer why he is being expelled.
        /// </summary>
        void SendExpelled(long peer, string reason);
    }
}
