using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Inventory;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Stash;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Barre el inventario de un INVASOR VISITANTE y aparta lo que exceda el tope del mundo que visita.
    /// Lo apartado se guarda en el <see cref="IStash"/> hasta volver al mundo propio.
    /// </summary>
    public sealed class EnforceProgressionGate
    {
        /// <summary>Cada cuanto (s) se barre el inventario buscando exceso.</summary>
        public const float SweepInterval = 2f;

        private readonly IInventoryGateway _inventory;
        private readonly IStash _stash;
        private readonly ProgressionGate _gate;
        private readonly VisitSession _session;
        private readonly ISessionContext _context;
        private readonly IProgressionNotifier _notifier;
        private readonly IModLogger _log;
        private readonly IClock _clock;
        /// <summary>
        /// Starts at 0, so the first active Tick sweeps immediately.
        /// </summary>
        private float _nextSweep;
        /// <summary>
        /// A re-entry guard. Inventory callbacks during a sweep can call Apply or Tick again, and
        /// they return at once instead of sweeping twice.
        /// </summary>
        private bool _applying;
        private readonly List<StashedItem> _excess = new List<StashedItem>();
        private readonly List<int> _toRemove = new List<int>();
        private readonly List<string> _summary = new List<string>();

        public EnforceProgressionGate(IInventoryGateway inventory, IStash stash, ProgressionGate gate,
            VisitSession session, ISessionContext context, IProgressionNotifier notifier, IModLogger log, IClock clock)
        {
            _inventory = inventory; _stash = stash; _gate = gate; _session = session; _context = context;
            _notifier = notifier; _log = log; _clock = clock;
        }

        /// <summary>Solo aplica de visitante foraneo; en el mundo propio el inventario no se toca.</summary>
        public bool IsActive { get { return _session.InForeignWorld && !_context.IsHost; } }

        public void Tick()
        {
            if (!IsActive)
            {
                return;
            }

            if (_applying)
            {
                return;
            }
            float now = _clock.Now;
            if (now < _nextSweep)
            {
                return;
            }
            // The next sweep is scheduled before sweeping, so a failed or empty sweep still waits
            // SweepInterval, 2 s, before retrying.
            _nextSweep = now + SweepInterval;
            Apply();
        }

        /// <summary>
        /// Aparta lo que exceda el tope ahora. Devuelve cuantos items se extrajeron. No hace nada
        /// fuera de la visita, sin jugador local o si ya se esta aplicando.
        /// </summary>
        public int Apply()
        {
            if (!(IsActive && _inventory.HasLocalPlayer) || _applying)
            {
                return 0;
            }

            _applying = true;
            // The finally block clears _applying even if a gateway throws, so later sweeps are not
            // blocked forever.
            try
            {
                return ApplyInternal();
            }
            finally { _applying = false; }
        }

        private int ApplyInternal()
        {
            int cap = _session.Tier;
            int count = _inventory.Count;
            if (count <= 0)
            {
                return 0;
            }

            _excess.Clear();
            _toRemove.Clear();
            _summary.Clear();
            // Walks from the last slot down. _toRemove then holds descending indices, and removing
            // the highest first keeps the lower ones valid. For example, removing 7 then 2 leaves
            // slot 2 where it was.
            for (int i = count - 1; i >= 0; i--)
            {
                InventoryEntry entry = _inventory.Get(i);
                // The tier depends on quality too, so the same item can pass at low quality and be
                // set aside at a higher one.
                int tier = _gate.TierOf(entry.Name, entry.Quality);
                if (tier <= cap)
                {
                    continue;
                }
                if (entry.Equipped)
                {
                    // Equipped items are unequipped before removal, so nothing set aside stays
                    // worn.
                    _inventory.Unequip(i);
                }
                _excess.Add(new StashedItem
                {
                    Name = _inventory.PrefabNameAt(i),
                    Stack = entry.Stack,
                    Durability = entry.Durability,
                    Quality = entry.Quality,
                    Variant = entry.Variant,
                    WorldLevel = entry.WorldLevel,
                    CrafterId = entry.CrafterId,
                    CrafterName = entry.CrafterName,
                });
                // Quality is shown only above 2 in the summary.
                _summary.Add(entry.Name + (entry.Quality > 2 ? " level " + entry.Quality : string.Empty)
                    + " (" + TierScale.Name(tier) + ")");
                _toRemove.Add(i);
            }
            if (_excess.Count == 0)
            {
                return 0;
            }

            // Items leave the inventory only after the stash has accepted them. If Append fails,
            // nothing is removed and 0 is returned.
            if (!_stash.Append(_excess))
            {
                return 0;
            }

            int removed = _toRemove.Count;
            for (int k = 0; k < removed; k++)
            {
                int idx = _toRemove[k];
                // Indices past the current end are skipped in case the inventory shrank meanwhile.
                if (idx < _inventory.Count) _inventory.RemoveAt(idx);
            }
            _inventory.NotifyChanged();
            // The profile is saved right after removal, so the removal and the stash stay
            // consistent on disk.
            _inventory.SaveProfile();
            _log.Info($"Tope {TierScale.Name(cap)}: {removed} item(s) apartados hasta volver a tu mundo. Archivo: {_stash.Location}\n  " + string.Join("\n  ", _summary));
            _notifier.NotifyPlayer($"{removed} item(s) were set aside until you return to your world (this world allows up to {TierScale.Name(cap)}).");
            return removed;
        }
        /// <summary>True si recibir <paramref name="itemName"/> superaria el tope del mundo visitado.</summary>
        public bool ShouldBlock(string itemName)
        {
            // Quality 1 is assumed when none is given.
            return ShouldBlock(itemName, 1);
        }

        /// <summary>Igual, teniendo en cuenta la calidad del item.</summary>
        public bool ShouldBlock(string itemName, int quality)
        {
            // Outside a visit, or with no name, nothing is ever blocked.
            if (!IsActive || string.IsNullOrEmpty(itemName))
            {
                return false;
            }

            return _gate.Exceeds(itemName, quality, _session.Tier);
        }

        /// <summary>Aviso de candado.</summary>
        public void NotifyBlocked(string itemName)
        {
            _notifier.NotifyBlocked(itemName, _session.Tier);
        }
    }
}
