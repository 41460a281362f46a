/*
 * Exercises InvasionStatus.Evaluate, which reads a VisitSession and an ISessionContext and reports
 * a cause, a reason to block joining, a reason to block the panel and whether PvP is forced.
 * Alongside it, VisitSession.IsPvpForced can force PvP beyond that status. Each test puts the
 * session into one state through its own calls (AddInvader, EnterForeignWorld, MarkInvader,
 * SetWorldInvaded, PvpManual). It then varies only the host flag, the remote peer count and
 * pending travel in the context.
 */
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.Visit;
using Xunit;

namespace InvasionMod.Tests.Core.Domain
{
    public class InvasionStatusTests
    {
        /// <summary>
        /// Settable context that starts as a host with no remote peers and no trip pending, so each
        /// test states only what differs.
        /// </summary>
        private sealed class Context : ISessionContext
        {
            public bool IsHost { get; set; } = true;
            public int RemotePeerCount { get; set; }
            public bool TravelPending { get; set; }
        }

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from a fresh session.
        /// </summary>
        private readonly VisitSession _session = new VisitSession();

        [Fact]
        public void Alone_in_ones_own_world_nothing_is_blocked_or_forced()
        {
            InvasionStatus status = InvasionStatus.Evaluate(_session, new Context());
            Assert.Equal(InvasionCause.None, status.Cause);
            Assert.Null(status.BlockReason);
            Assert.Null(status.PanelBlockReason);
            Assert.False(_session.IsPvpForced(status));
        }

        [Fact]
        public void A_host_with_invaders_is_invaded_forced_to_pvp_and_blocked()
        {
            Assert.True(_session.AddInvader(5));
            // AddInvader reports whether the peer was new: true the first time, false for the same
            // peer again.
            Assert.False(_session.AddInvader(5));
            InvasionStatus status = InvasionStatus.Evaluate(_session, new Context { RemotePeerCount = 1 });
            Assert.Equal(InvasionCause.BeingInvaded, status.Cause);
            Assert.True(_session.IsPvpForced(status));
            Assert.NotNull(status.BlockReason);
            Assert.NotNull(status.PanelBlockReason);
            Assert.True(_session.RemoveInvader(5));
            // With the invader removed but one peer still connected, the cause drops back to
            // Hosting.
            Assert.Equal(InvasionCause.Hosting, InvasionStatus.Evaluate(_session, new Context { RemotePeerCount = 1 }).Cause);
        }

        [Fact]
        public void Hosting_guests_blocks_joining_but_not_the_panel()
        {
            // With two peers and no invaders, joining elsewhere is blocked, yet the panel stays
            // open and PvP is not forced.
            InvasionStatus status = InvasionStatus.Evaluate(_session, new Context { RemotePeerCount = 2 });
            Assert.NotNull(status.BlockReason);
            Assert.Null(status.PanelBlockReason);
            Assert.False(status.ForcesPvp);
        }

        [Fact]
        public void An_invader_in_the_host_world_is_invading_and_a_pending_trip_comes_first()
        {
            _session.EnterForeignWorld(2, null);
            _session.MarkInvader(2);
            Context client = new Context { IsHost = false, RemotePeerCount = 1 };
            Assert.Equal(InvasionCause.Invading, InvasionStatus.Evaluate(_session, client).Cause);
            // A pending trip wins over Invading, even though the session still marks the player as
            // an invader.
            client.TravelPending = true;
            Assert.Equal(InvasionCause.Travelling, InvasionStatus.Evaluate(_session, client).Cause);
        }

        [Fact]
        public void A_guest_told_of_an_invasion_is_invaded_and_manual_pvp_stays_forced()
        {
            _session.EnterForeignWorld(2, null);
            _session.SetWorldInvaded(true);
            Context client = new Context { IsHost = false, RemotePeerCount = 1 };
            Assert.Equal(InvasionCause.BeingInvaded, InvasionStatus.Evaluate(_session, client).Cause);
            _session.SetWorldInvaded(false);
            InvasionStatus visiting = InvasionStatus.Evaluate(_session, client);
            Assert.Equal(InvasionCause.Visiting, visiting.Cause);
            Assert.False(_session.IsPvpForced(visiting));
            // Manual PvP makes IsPvpForced true even though the Visiting status does not force it.
            _session.PvpManual = true;
            Assert.True(_session.IsPvpForced(visiting));
        }

        [Fact]
        public void Reset_lifts_the_foreign_gate()
        {
            _session.EnterForeignWorld(2, new HostSkills(null, 5));
            _session.MarkInvader(2);
            _session.AddInvader(9);
            // Reset has to restore the tier and clear the foreign world, the invader flag, the
            // invader peer set and the host skills together, as the checks below show.
            _session.Reset();
            Assert.Equal(TierScale.Max, _session.Tier);
            Assert.False(_session.InForeignWorld || _session.IsInvader || _session.IsInvaderPeer(9));
            Assert.Same(HostSkills.Unknown, _session.HostSkills);
        }
    }
}
