using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Reporta al host, tras aceptar su tope, el tope aplicado, el item más
    /// alto del inventario y la huella de los mods instalados.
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
            // A null version becomes an empty string, so the report always carries a string.
            _modVersion = modVersion ?? string.Empty;
            _fingerprint = fingerprint ?? throw new ArgumentNullException(nameof(fingerprint));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        /// <summary>True si el reporte sigue pendiente de mandar.</summary>
        public bool Pending => _pending;

        public void OnGateAccepted()
        {
            _pending = true;
        }

        /// <summary>
        /// Llamar cada frame mientras esté visitando.
        ///
        /// Manda el reporte en cuanto hay jugador local. Si ya no se está en un
        /// mundo ajeno, o se es el host, el reporte pendiente se descarta.
        /// </summary>
        public bool Tick()
        {
            if (!_pending) return false;
            // Leaving the foreign world, or becoming host, drops the report instead of keeping it
            // for later.
            if (!_session.InForeignWorld || _context.IsHost)
            {
                _pending = false;
                return false;
            }
            // Without a local player the report stays pending, and the next Tick tries again.
            if (!_inventory.HasLocalPlayer) return false;

            // Se vuelve a recortar antes de contar, por si algo entró después
            // de aplicar el tope.
            _pending = false;
            // _pending is cleared before trimming and sending. If Apply or the send throws, the
            // report is not retried every frame.
            _filter.Apply();
            var highest = HighestItemTier();

            // It sends the limit stored in the session and the highest tier measured after the
            // trim.
            var report = new VisitorReport(_modVersion, _fingerprint(), _session.Tier, highest);
            _network.SendVisitorReport(report);
            _log.Info("Reporte al host: tope " + TierScale.Name(report.AppliedTier) + ", item mas alto " + TierScale.Name(highest)
                + ", mods " + report.ModsFingerprint + ".");
            return true;
        }

        private int HighestItemTier()
        {
            // The count starts at 0, so an empty inventory reports 0. Only items above 0 raise it.
            var highest = 0;
            var count = _inventory.Count;
            for (var i = 0; i < count; i++)
            {
                var entry = _inventory.Get(i);
                var tier = _gate.TierOf(entry.Name, entry.Quality);

                if (tier > highest) highest = tier;
            }
            return highest;
        }

        /// <summary>Para cortar el reporte pendiente de una sesión abortada.</summary>
        public void Reset()
        {
            _pending = false;
        }
    }
}
