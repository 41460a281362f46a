using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    // The player's switch for making their world joinable by invaders. Every toggle republishes the
    // lobby and, on the host, broadcasts the host's tier and skills to the clients already connected.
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

        public ToggleWorldOpen(VisitSession session, ISessionContext context, IWorldProgressSource world,
                               IWorldLobbyPublisher lobby, INetworkGateway network, IHostSkillSource hostSkills,
                               GuardCreativeWorld creative, Func<string> modsBlock)
        {
            _session = session;
            _context = context;
            _world = world;
            _lobby = lobby;
            _network = network;
            _hostSkills = hostSkills;
            _creative = creative ?? throw new ArgumentNullException("creative");
            _modsBlock = modsBlock ?? throw new ArgumentNullException("modsBlock");
        }

        public bool IsOpen { get { return _session.WorldOpen; } }

        // Why the world cannot be opened, or null when it can.
        public string BlockReason
        {
            get
            {
                // The creative check comes first. The mods check is consulted only when creative
                // mode was not used.
                return _creative.Execute()
                    ? "This world used hammer or creative mode (free building or crafting), so it cannot be opened to invasions."
                    : _modsBlock.Invoke();
            }
        }

        bool CannotOpen { get { return BlockReason != null; } }

        public bool Execute()
        {
            // A closed world opens only when nothing blocks it. An open world always closes, even
            // when it is blocked.
            _session.WorldOpen = !_session.WorldOpen && !CannotOpen;
            // Publishes on every toggle, including an attempt to open that was refused.
            _lobby.Publish();

            if (_context.IsHost) BroadcastGate();
            return _session.WorldOpen;
        }

        // Re-reads the conditions and closes an open world that can no longer be open.
        // Without it the lobby would stay joinable with no way left to close it but restarting.
        public void Refresh()
        {
            if (_session.WorldOpen && CannotOpen)
            {
                _session.WorldOpen = false;
            }

            // Always republish, not only on the open-to-closed transition: the flag rides in the
            // lobby data, so a host who resumes a world with a removed mod must be able to retract it
            // through this same periodic check.
            _lobby.Publish();
            if (_context.IsHost) BroadcastGate();
        }

        void BroadcastGate()
        {
            _network.BroadcastGate(_world.ReadTier(), _hostSkills.Read());
        }

        public string DescribeState()
        {
            return _session.WorldOpen ? "abierto" : "cerrado";
        }

        public int CurrentTier { get { return _world.ReadTier(); } }
    }
}
