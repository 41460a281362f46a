using System.Collections.Generic;
using InvasionMod.Core.Domain.Inventory;
using InvasionMod.Core.Domain.Spawn;
using InvasionMod.Core.Domain.Stash;

namespace InvasionMod.Core.Application.Ports
{
    /// <summary>Whether the connection is degraded, so the HUD can say why.</summary>
    public interface IConnectionMonitor
    {
        /// <summary>
        /// IsDegraded says whether the HUD should warn; StatusText gives the reason.
        /// </summary>
        bool IsDegraded { get; }
        string StatusText { get; }
    }

    /// <summary>
    /// The names of the items the local player holds.
    /// </summary>
    public interface IKnownItems
    {
        /// <summary>
        /// Check this before reading Count or Get.
        /// </summary>
        bool HasLocalPlayer { get; }
        int Count { get; }
        string Get(int index);
    }

    /// <summary>
    /// Everything the items screen can do with the local player's inventory.
    /// </summary>
    public interface IInventoryGateway
    {
        bool HasLocalPlayer { get; }
        int Count { get; }
        /// <summary>
        /// Valid indices run from 0 to Count - 1.
        /// </summary>
        InventoryEntry Get(int index);
        string PrefabNameAt(int index);

        void Unequip(int index);
        void RemoveAt(int index);

        bool Add(StashedItem item);

        /// <summary>
        /// Raises the game's "the inventory changed" signal.
        /// </summary>
        void NotifyChanged();

        void SaveProfile();
    }

    /// <summary>
    /// Now is the time base for every timeout in the use cases; their constants are in the same
    /// unit.
    /// </summary>
    public interface IClock
    {
        float Now { get; }
        long Frame { get; }
    }

    /// <summary>The local player's position.</summary>
    public interface ILocalPosition
    {
        /// <summary>
        /// False when no position is available; the out value is then unusable.
        /// </summary>
        bool TryGet(out SpawnPoint position);
    }

    public interface IModLogger
    {
        void Info(string message);
        void Warning(string message);
        void Error(string message);
    }

    /// <summary>The mods loaded on this machine.</summary>
    public interface IModSet
    {
        string Fingerprint { get; }
        IReadOnlyList<string> ForeignNames { get; }
    }

    /// <summary>The local player's PvP and position sharing.</summary>
    public interface IPlayerGateway
    {
        bool HasLocalPlayer { get; }
        bool IsPvpEnabled { get; }
        /// <summary>
        /// The host turns this on when an invader is accepted.
        /// </summary>
        void SetPvp(bool enabled);
        bool IsPositionPublic { get; }
        void SetPositionPublic(bool enabled);
    }

    /// <summary>
    /// Removes a peer from the host's world.
    /// </summary>
    public interface IVisitorExpeller
    {
        /// <summary>
        /// Expels a peer, with the reason shown to him.
        /// </summary>
        void Expel(long peer, string reason);
    }

    /// <summary>
    /// Invalidates the cached world progress.
    /// </summary>
    public interface IWorldProgressCache
    {
        void Invalidate();
    }

    /// <summary>
    /// The current world's progression tier.
    /// </summary>
    public interface IWorldProgressSource
    {
        /// <summary>
        /// Read on every visitor report, so it always reflects the current world.
        /// </summary>
        int ReadTier();
    }
}
