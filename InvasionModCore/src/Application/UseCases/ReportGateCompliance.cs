using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Inventory;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// El cliente viajero le avisa al host como quedo su inventario bajo el tope
    /// y su firma de mods. El host cruza la firma
    /// con RelevantModFingerprints y puede advertir en mundos que no la declaran.
    /// </summary>
    public sealed class ReportGateCompliance
    {
        private readonly VisitSession _session;
        private readonly ISessionContext _context;
        private readonly IInventoryGateway _inventory;
        private readonly ProgressionGate _gate;
        private readonly EnforceProgressionGate _filter;
        private readonly INetworkGateway _network;
        private readonly string _modVersion;
        private readonly Func<string> _fingerprint;
        private readonly IModLogger _log;
        /// <summary>
        /// Set by an accepted gate. Cleared only when a report is sent, when this peer is not a
        /// visitor, or by Reset.
        /// </summary>
        private bool _pending;

        public ReportGateCompliance(
            VisitSession session,
            ISessionContext context,
            IInventoryGateway inventory,
            ProgressionGate gate,
            EnforceProgressionGate filter,
            INetworkGateway network,
            string modVersion,
            Func<string> fingerprint,
            IModLogger log)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
            _filter = filter ?? throw new ArgumentNullException(nameof(filter));
            _network = network ?? throw new ArgumentNullException(nameof(network));
            // A missing version is reported as an empty string rather than failing construction.
            _modVersion = modVersion ?? string.Empty;
            _fingerprint = fingerprint ?? throw new ArgumentNullException(nameof(fingerprint));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public bool Pending => _pending;

        /// <summary>
        /// Llamado por la puerta de redes despues de aceptar un cambio de tope
        /// del host (decidido por GateAuthority). El reporte sale al host en
        /// Tick cuando ya tiene sentido; un aviso rechazado no programa nada.
        /// </summary>
        public void OnGateAccepted() => _pending = true;

        /// <summary>Se llama en Update mientras haya reporte pendiente.</summary>
        public bool Tick()
        {
            if (!_pending)
            {
                return false;
            }

            // When not visiting, or when acting as host, the pending report is dropped for good
            // instead of waiting.
            if (!_session.InForeignWorld || _context.IsHost)
            {
                // El aviso llego estando yo de host (se corrigio el perfil tarde):
                // no hay reporte que hacer y no se
                // espera por un inventario en un mundo del que ya no soy visitante.
                _pending = false;
                return false;
            }

            // Without a local player the report stays pending and is tried again on the next tick.
            if (!_inventory.HasLocalPlayer)
            {
                return false;
            }

            // Cleared before filtering and sending, so if either throws the report is not retried
            // every tick.
            _pending = false;

            // Se reaplica el filtro antes del reporte: el host puede mirar el
            // inventario en este mismo instante y un item recogido o creado
            // despues de la entrada al mundo ya estaba bajo el tope.
            _filter.Apply();

            // Measured after the filter, so the report shows the highest tier that is actually
            // left in the inventory.
            var highest = HighestItemTier();
            var report = new VisitorReport(
                _modVersion,
                _fingerprint(),
                _session.Tier,
                highest);
            _network.SendVisitorReport(report);

            _log.Info($"Reporte al host: tope {TierScale.Name(report.AppliedTier)}, item mas alto {TierScale.Name(highest)}, mods {report.ModsFingerprint}.");
            return true;
        }

        private int HighestItemTier()
        {
            // Starts at 0, so an empty inventory or one whose items all have tier 0 reports 0.
            // Items can only raise it.
            var highest = 0;
            var count = _inventory.Count;
            for (var i = 0; i < count; i++)
            {
                InventoryEntry entry = _inventory.Get(i);
                var tier = _gate.TierOf(entry.Name, entry.Quality);
                if (tier > highest)
                {
                    highest = tier;
                }
            }

            return highest;
        }

        public void Reset() => _pending = false;
    }
}
