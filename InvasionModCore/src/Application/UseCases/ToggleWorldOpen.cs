using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Visit;
using InvasionMod.Core.Domain.Tiers;

namespace InvasionMod.Core.Application.UseCases
{

    /// <summary>
    /// Abre o cierra el mundo a las invasiones.
    /// 
    /// No se puede abrir si el mundo uso martillo o modo creativo, o si los mods lo impiden.
    /// Cada cambio se publica en el lobby y, si somos host, se difunde a los conectados.
    /// </summary>
    public sealed class ToggleWorldOpen
    {
        private readonly VisitSession _session;
        private readonly ISessionContext _context;
        private readonly IWorldProgressSource _world;
        private readonly IWorldLobbyPublisher _lobby;
        private readonly INetworkGateway _network;
        private readonly IHostSkillSource _hostSkills;
        private readonly GuardCreativeWorld _creative;
        private readonly Func<string> _modsBlock;
        private readonly ITelemetry _telemetry;

        public ToggleWorldOpen(
            VisitSession session,
            ISessionContext context,
            IWorldProgressSource world,
            IWorldLobbyPublisher lobby,
            INetworkGateway network,
            IHostSkillSource hostSkills,
            GuardCreativeWorld creative,
            Func<string> modsBlock,
            ITelemetry telemetry = null)
        {
            _session = session;
            _context = context;
            _world = world;
            _lobby = lobby;
            _network = network;
            _hostSkills = hostSkills;
            _creative = creative ?? throw new ArgumentNullException(nameof(creative));
            _modsBlock = modsBlock ?? throw new ArgumentNullException(nameof(modsBlock));
            _telemetry = telemetry ?? NullTelemetry.Instance;
        }

        public bool IsOpen => _session.WorldOpen;

        /// <summary>
        /// Motivo por el que no se puede abrir el mundo, o null si se puede.
        /// </summary>
        public string BlockReason
            => !_creative.Execute()
                ? _modsBlock()
                : "This world used hammer or creative mode (free building or crafting), so it cannot be opened to invasions.";

        /// <summary>
        /// The creative or hammer check wins over the mods' reason. A null from _modsBlock means
        /// nothing blocks.
        /// </summary>
        private bool CannotOpen => BlockReason is not null;

        /// <summary>
        /// Conmuta el estado: si esta cerrado, lo abre salvo que algo lo impida; si esta abierto, lo cierra.
        /// </summary>
        public bool Execute()
        {
            // Closing is never blocked, because BlockReason is only evaluated while the world is
            // closed. A blocked open leaves the world closed.
            var previous = _session.WorldOpen;
            var blocked = previous ? null : BlockReason;
            _session.WorldOpen = !previous && blocked is null;

            // Blocked attempts are reported with their reason, so telemetry can tell a refused
            // open from a close.
            var rangeLabel = "rango " + TierScale.Name(_world.ReadTier());
            if (blocked is not null)
                _telemetry.Event("world_open_blocked", rangeLabel + ": " + blocked);
            else
                _telemetry.Event(_session.WorldOpen ? "world_open" : "world_closed", rangeLabel);

            // The lobby and the gate are published even when a blocked open left the state
            // unchanged, so peers always get the current tier and host skills.
            _lobby.Publish();
            if (_context.IsHost) BroadcastGate();
            return _session.WorldOpen;
        }

        public void Refresh()
        {
            // Only closes a world that has since become blocked; it never opens one. After that it
            // re-syncs the lobby and, on the host, the peers.
            if (_session.WorldOpen && CannotOpen) _session.WorldOpen = false;

            _lobby.Publish();
            if (_context.IsHost) BroadcastGate();
        }

        private void BroadcastGate()
        {
            _network.BroadcastGate(_world.ReadTier(), _hostSkills.Read());
        }

        /// <summary>
        /// Estado como texto.
        /// </summary>
        public string DescribeState() => _session.WorldOpen ? "abierto" : "cerrado";

        public int CurrentTier => _world.ReadTier();
    }
}
