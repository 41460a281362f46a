/*
 * Keeps an invader's inventory within the tier of the visited world. Every SweepInterval seconds,
 * Tick runs Apply, which walks the inventory from the last slot to the first. It unequips and
 * copies each item whose tier, taken from name and quality, is above the session tier, and appends
 * the copies to the stash. Only if the stash accepts them does it remove the items, save the
 * profile and tell the player. ShouldBlock applies the same tier test to a single item. All of it
 * is inert unless this peer is an invader in a foreign world and not the host.
 */
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Inventory;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Stash;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    public sealed class EnforceProgressionGate
    {
        /// <summary>
        /// Seconds between sweeps made by Tick; Apply itself can be called at any time.
        /// </summary>
        public const float SweepInterval = 2f;
        readonly IInventoryGateway _inventory;
        readonly IStash _stash;
        readonly ProgressionGate _gate;
        readonly VisitSession _session;
        readonly ISessionContext _context;
        readonly IProgressionNotifier _notifier;
        readonly IModLogger _log;
        readonly IClock _clock;
        float _nextSweep;
        /// <summary>
        /// Set for the duration of Apply, so a nested Apply or Tick made during a sweep returns
        /// without touching the inventory.
        /// </summary>
        bool _applying;
        /// <summary>
        /// Reused buffers, cleared at the start of each sweep.
        /// </summary>
        readonly List<StashedItem> _excess = new List<StashedItem>();
        readonly List<int> _toRemove = new List<int>();
        readonly List<string> _summary = new List<string>();
        public EnforceProgressionGate(IInventoryGateway inventory, IStash stash, ProgressionGate gate,
            VisitSession session, ISessionContext context, IProgressionNotifier notifier,
            IModLogger log, IClock clock)
        {
            _inventory = inventory;
            _stash = stash;
            _gate = gate;
            _session = session;
            _context = context;
            _notifier = notifier;
            _log = log;
            _clock = clock;
        }
        public bool IsActive { get { return _session.InForeignWorld && _session.IsInvader && !_context.IsHost; } }
        public void Tick()
        {
            if (!IsActive || _applying)
            {
                return;
            }
            float now = _clock.Now;
            if (now < _nextSweep)
            {
                return;
            }
            // The next sweep is scheduled before Apply runs, so even a sweep that finds nothing
            // waits the full interval.
            _nextSweep = now + SweepInterval;
            Apply();
        }
        public int Apply()
        {
            if (!IsActive || !_inventory.HasLocalPlayer || _applying)
            {
                return 0;
            }
            _applying = true;
            try
            {
                return ApplyInternal();
            }
            finally
            {
                _applying = false;
            }
        }
        int ApplyInternal()
        {
            int tier = _session.Tier;
            int count = _inventory.Count;
            if (count <= 0)
            {
                return 0;
            }
            _excess.Clear();
            _toRemove.Clear();
            _summary.Clear();
            // Walking from the last slot down leaves _toRemove in descending index order, which
            // the removal loop depends on.
            for (int index = count - 1; index >= 0; index--)
            {
                InventoryEntry entry = _inventory.Get(index);
                // The tier depends on quality too, as in ShouldBlock and the report to the host.
                int itemTier = _gate.TierOf(entry.Name, entry.Quality);
                if (itemTier > tier)
                {
                    if (entry.Equipped)
                    {
                        _inventory.Unequip(index);
                    }
                    // The stash record takes its name from PrefabNameAt, while the tier lookup and
                    // the summary use entry.Name.
                    _excess.Add(new StashedItem
                    {
                        Name = _inventory.PrefabNameAt(index),
                        Stack = entry.Stack,
                        Durability = entry.Durability,
                        Quality = entry.Quality,
                        Variant = entry.Variant,
                        WorldLevel = entry.WorldLevel,
                        CrafterId = entry.CrafterId,
                        CrafterName = entry.CrafterName
                    });
                    // The level is shown only when the quality is above
                    // ProgressionGate.FreeQuality, followed by the tier name in parentheses.
                    _summary.Add(entry.Name + (entry.Quality > ProgressionGate.FreeQuality ? " level " + entry.Quality : string.Empty)
                        + " (" + TierScale.Name(itemTier) + ")");
                    _toRemove.Add(index);
                }
            }
            if (_excess.Count == 0)
            {
                return 0;
            }
            // If the stash refuses the batch, nothing is removed and 0 is returned, although the
            // flagged items have already been unequipped; the next sweep tries again.
            if (!_stash.Append(_excess))
            {
                return 0;
            }
            int removed = _toRemove.Count;
            // Index descending: removes one by one do not shift the rest.
            for (int i = 0; i < removed; i++)
            {
                int index = _toRemove[i];
                // Indices at or past the current count are skipped rather than removed.
                if (index < _inventory.Count)
                {
                    _inventory.RemoveAt(index);
                }
            }
            // Listeners are notified and the profile is saved once, after all removals.
            _inventory.NotifyChanged();
            _inventory.SaveProfile();
            _log.Info("Tope " + TierScale.Name(tier) + ": " + removed + " item(s) apartados hasta volver a tu mundo. Archivo: " + _stash.Location
                + "\n  " + string.Join("\n  ", _summary));
            _notifier.NotifyPlayer(removed + " item(s) were set aside until you return to your world (this world allows up to " + TierScale.Name(tier) + ").");
            return removed;
        }
        public bool ShouldBlock(string itemName)
        {
            // Without a quality, the item is tested at quality 1.
            return ShouldBlock(itemName, 1);
        }
        /// <summary>The same, counting the item's quality.</summary>
        public bool ShouldBlock(string itemName, int quality)
        {
            if (!IsActive || string.IsNullOrEmpty(itemName))
            {
                return false;
            }
            // Outside an active invasion, or for an empty name, nothing is blocked.
            return _gate.Exceeds(itemName, quality, _session.Tier);
        }
        public void NotifyBlocked(string itemName)
        {
            _notifier.NotifyBlocked(itemName, _session.Tier);
        }
    }
}
