/*
 * Exercises the host-side use cases of a visit: checking each visitor's reported version and gear,
 * expelling and later kicking visitors, auditing worn gear against the world's cap, welcoming
 * invaders, and ending the invasion on deaths. HostFixture gives every test class its own Clock,
 * Peers, Network, Notifier, Log and VisitSession, so the use cases under test share state only
 * through these objects. Time moves only when a test assigns Clock.Now and then calls Tick.
 * Assertions read what each use case left behind in Peers.Expelled, Network.Calls,
 * Notifier.Messages and Log.Lines.
 */
using System.Linq;
using InvasionMod.Core.Application.UseCases;
using InvasionMod.Core.Domain.Auditing;
using InvasionMod.Core.Domain.Covenants;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Visit;
using Xunit;

namespace InvasionMod.Tests.Core.UseCases
{
    /// <summary>The host of a tier-2 world; bronze is tier 2, iron tier 3.</summary>
    public abstract class HostFixture
    {
        internal readonly FakeClock Clock = new FakeClock();
        internal readonly FakeLog Log = new FakeLog();
        /// <summary>
        /// This side is the host with one remote peer, which is the condition every host use case
        /// below runs under.
        /// </summary>
        internal readonly FakeContext Context = new FakeContext { IsHost = true, RemotePeerCount = 1 };
        internal readonly FakeNotifier Notifier = new FakeNotifier();
        internal readonly FakeNetwork Network = new FakeNetwork();
        internal readonly FakePeers Peers = new FakePeers();
        /// <summary>
        /// Tier 2 is the host's rank. A visitor report or an invader announcement carrying a higher
        /// number is the out-of-range case in these tests.
        /// </summary>
        internal readonly FakeWorld World = new FakeWorld { Tier = 2 };
        internal readonly FakeTelemetry Telemetry = new FakeTelemetry();
        /// <summary>
        /// Holds invader membership and whether the world is open. The use cases read it either
        /// directly or through the Visit.IsInvaderPeer delegate.
        /// </summary>
        internal readonly VisitSession Visit = new VisitSession();
    }

    public class VerifyVisitorsTests : HostFixture
    {
        private readonly VerifyVisitors _verify;

        public VerifyVisitorsTests()
        {
            // Peers is passed for two port roles. "0.9.8" and "m1" are the host's own values, and
            // a report must match them. Visit.IsInvaderPeer lets the same report be judged
            // differently for an invader and for a friend.
            _verify = new VerifyVisitors(Context, World, Peers, Peers, Notifier, Log, Clock, "0.9.8", () => "m1", Visit.IsInvaderPeer);
            // Every test starts at 0 s with peer 5 connected and not yet verified.
            _verify.OnPeerConnected(5);
        }

        [Fact]
        public void A_visitor_who_never_reports_is_expelled_once_after_the_timeout()
        {
            // Until peer 5 reports, damage from it is blocked.
            Assert.True(_verify.BlocksDamageFrom(5));
            _verify.Tick();
            // The clock moves to 1 s only after peer 5 shows up in Peers.Spawned, and the later
            // deadlines are written relative to that moment.
            Peers.Spawned.Add(5);
            Clock.Now = 1f;
            _verify.Tick();
            Clock.Now = 1f + VerifyVisitors.ReportTimeout;
            _verify.Tick();
            // At exactly 1 s + ReportTimeout nothing has been expelled yet.
            Assert.Empty(Peers.Expelled);

            Clock.Now += 1.5f;
            _verify.Tick();
            Clock.Now += 1.5f;
            _verify.Tick();
            // Single() fails on a second entry, so the two later ticks 1.5 s apart prove the
            // expulsion is issued only once.
            Assert.Contains("did not confirm the cap to the host within 20 s", Peers.Expelled.Single());
        }

        [Fact]
        public void An_invader_with_gear_above_the_cap_is_expelled_and_a_friend_is_not()
        {
            // Version and mod value match the host's. The final 3 is what the (2, 2) reports in
            // the other tests lack, and it puts the gear over the cap.
            var report = new VisitorReport("0.9.8", "m1", 2, 3);
            Visit.AddInvader(5);
            // The invader's report is refused, and the expel reason says the filter could not set
            // the gear aside.
            Assert.False(_verify.OnReport(5, report));
            Assert.Contains("the filter could not set it aside", Peers.Expelled.Single());

            _verify.OnPeerConnected(6);
            // A friend sending the identical report is accepted, and once verified its damage is
            // no longer blocked.
            Assert.True(_verify.OnReport(6, report));
            Assert.False(_verify.BlocksDamageFrom(6));
        }

        [Fact]
        public void Another_mod_version_is_expelled()
        {
            Assert.False(_verify.OnReport(5, new VisitorReport("0.8.0", "m1", 2, 2)));
            Assert.Contains("Install the same version", Peers.Expelled.Single());
            // The refused peer still counts as unverified after its expulsion.
            Assert.Equal(1, _verify.UnverifiedCount);
        }

        [Fact]
        public void A_verified_visitor_settles_after_a_while()
        {
            Assert.True(_verify.OnReport(5, new VisitorReport("0.9.8", "m1", 2, 2)));
            Assert.Equal(0, _verify.UnverifiedCount);
            // Connection and report both happen at 0 s, so SettleTime is also the elapsed time.
            // Half a second before it the peer is not settled, and at exactly SettleTime it is.
            Clock.Now = VerifyVisitors.SettleTime - 0.5f;
            Assert.False(_verify.IsSettled(5));
            Clock.Now = VerifyVisitors.SettleTime;
            Assert.True(_verify.IsSettled(5));
        }
    }

    public class ExpelVisitorsTests : HostFixture
    {
        private readonly ExpelVisitors _expel;

        public ExpelVisitorsTests()
        {
            _expel = new ExpelVisitors(Network, Peers, Log, Clock, Telemetry);
            // Both expel requests are made at 100 s with the same peer and reason, so the second
            // one must be ignored.
            Clock.Now = 100f;
            _expel.Expel(5, "rude");
            _expel.Expel(5, "rude");
        }

        [Fact]
        public void A_visitor_asked_to_leave_is_kicked_once_after_the_grace()
        {
            // One network call and one telemetry event, even though Expel was called twice.
            Assert.Equal(new[] { "Expelled 5 rude" }, Network.Calls);
            Assert.Equal(new[] { "visitor_expelled" }, Telemetry.Events);
            // Just under the grace period, no kick happens.
            Clock.Now = 100f + ExpelVisitors.Grace - 0.1f;
            _expel.Tick();
            Assert.Empty(Peers.Kicked);

            Clock.Now = 100f + ExpelVisitors.Grace;
            _expel.Tick();
            // The second tick at the deadline must not kick again, so Kicked holds peer 5 exactly
            // once.
            _expel.Tick();
            Assert.Equal(new[] { 5L }, Peers.Kicked);
        }

        [Fact]
        public void A_visitor_who_leaves_in_time_is_not_kicked()
        {
            // Leaving clears the peer's leaving state, so a tick much later at 200 s kicks no one.
            _expel.OnPeerLeft(5);
            Assert.False(_expel.IsLeaving(5));
            Clock.Now = 200f;
            _expel.Tick();
            Assert.Empty(Peers.Kicked);
        }
    }

    public class AuditVisitorEquipmentTests : HostFixture
    {
        private readonly FakeEquipment _gear = new FakeEquipment();
        private readonly AuditVisitorEquipment _audit;

        public AuditVisitorEquipmentTests()
        {
            // The tier gate ranks bronze at 2 and iron at 3, and every Execute below is given a
            // cap of 2.
            _audit = new AuditVisitorEquipment(_gear, Peers, new FakeTiers(("bronze", 2), ("iron", 3)).Gate(), Notifier, Log);
        }

        /// <summary>
        /// Each pass starts from an empty remote list and dresses only peer 5, so one audit sees
        /// exactly the given gear and uses the Notify action.
        /// </summary>
        private void Pass(params string[] worn)
        {
            _gear.Remotes.Clear();
            _gear.Wear(5, worn);
            _audit.Execute(2, AuditAction.Notify);
        }

        [Fact]
        public void A_visitor_is_reported_once_each_time_his_gear_changes()
        {
            // Log line count traced: bronze logs 1, repeating it adds nothing, bronze with iron
            // logs 2, repeating that adds nothing, bronze again logs 3. Only the iron pass is over
            // the cap and notifies.
            Pass("bronze");
            Pass("bronze");
            Assert.Single(Log.Lines);
            Assert.Empty(Notifier.Messages);

            Pass("bronze", "iron");
            Pass("bronze", "iron");
            Assert.Contains("'P5' has gear above the cap", Notifier.Messages.Single());

            Pass("bronze");
            Assert.Equal(3, Log.Lines.Count);
            // Notify never expels, even for gear over the cap.
            Assert.Empty(Peers.Expelled);
        }

        [Fact]
        public void The_kick_action_expels_a_visitor_over_the_cap_once()
        {
            _gear.Wear(5, "iron");
            // Execute returns 1 when the single visitor is in iron. A second pass with unchanged
            // gear does not add a second expulsion.
            Assert.Equal(1, _audit.Execute(2, AuditAction.Kick));
            _audit.Execute(2, AuditAction.Kick);
            Assert.Single(Peers.Expelled);
        }

        [Fact]
        public void A_visitor_not_yet_ready_is_left_out()
        {
            _gear.Wear(5, "iron");
            // This overload takes a per-peer action and a readiness predicate. A peer that is not
            // ready is skipped entirely: the count is 0 and nothing is logged or expelled.
            Assert.Equal(0, _audit.Execute(2, _ => AuditAction.Kick, _ => false));
            Assert.Empty(Log.Lines);
            Assert.Empty(Peers.Expelled);
        }
    }

    public class WelcomeInvaderTests : HostFixture
    {
        private readonly FakePlayer _player = new FakePlayer();
        private readonly WelcomeInvader _welcome;

        public WelcomeInvaderTests()
        {
            // WelcomeInvader opens the invasion through a real ToggleWorldOpen, built here over
            // GuardCreativeWorld, with World filling three ports and a delegate that returns null.
            var creative = new GuardCreativeWorld(new FakeModifiers(), Context, Log);
            var open = new ToggleWorldOpen(Visit, Context, World, World, Network, World, creative, () => null);
            _welcome = new WelcomeInvader(Visit, Context, open, Network, _player, Notifier, Peers, Log);
            // The world is opened after wiring, so announcements are accepted unless a test closes
            // it again.
            Visit.WorldOpen = true;
        }

        [Fact]
        public void An_invader_is_welcomed_by_his_pact_title_and_pvp_is_turned_on()
        {
            // Pact code 11 is recorded for peer 5 before the announcement, and the welcome message
            // uses it.
            _welcome.OnInvaderPact(5, 11);
            Assert.True(_welcome.OnInvaderAnnounced(5, "Ann", 2));

            string titled = CovenantTable.TitledName("Ann", CovenantBadge.FromCode(11));
            // The title must actually change the name, or the message check below would pass
            // trivially.
            Assert.NotEqual("Ann", titled);
            Assert.Equal(WelcomeInvader.Message(titled), Notifier.Messages.Single());
            Assert.Contains("Invasion True", Network.Calls);
            Assert.True(_player.IsPvpEnabled);
            Assert.True(Visit.IsInvaderPeer(5));
        }

        [Fact]
        public void A_closed_world_or_a_character_out_of_range_is_expelled()
        {
            // Rank 5 exceeds the host's tier 2.
            Assert.False(_welcome.OnInvaderAnnounced(5, "Ann", 5));
            Assert.Contains("rank of the host", Peers.Expelled.Single());

            Visit.WorldOpen = false;
            Assert.False(_welcome.OnInvaderAnnounced(6, "Bo", 2));
            // Expelled entries read "peer: reason", so the second entry belongs to peer 6.
            Assert.Equal("6: " + WelcomeInvader.ClosedReason, Peers.Expelled[1]);
            // Neither refused peer was added as an invader.
            Assert.Equal(0, Visit.InvaderCount);
        }

        [Fact]
        public void The_invasion_ends_when_the_last_invader_dies()
        {
            _welcome.OnInvaderAnnounced(5, "Ann", 2);
            _welcome.OnInvaderAnnounced(6, "Bo", 2);
            // While one of two invaders is still alive, the first death returns false and the
            // invasion is not ended.
            Assert.False(_welcome.OnPlayerDied(5, "Hal, Warden"));
            Assert.DoesNotContain("Invasion False", Network.Calls);

            // The last invader's death ends the invasion even though no killer name is given.
            Assert.True(_welcome.OnPlayerDied(6, null));
            Assert.Equal("Invasion False", Network.Calls.Last());
            // The log line names the killer exactly as given, comma included, together with the
            // victim's peer.
            Assert.Contains(Log.Lines, l => l.Contains("Hal, Warden mato a un invasor (peer 5)"));
        }
    }

    public class EndInvasionOnHostDeathTests : HostFixture
    {
        private readonly EndInvasionOnHostDeath _end;

        public EndInvasionOnHostDeathTests()
        {
            _end = new EndInvasionOnHostDeath(Visit, Context, Network, Notifier, Log, Telemetry);
        }

        [Fact]
        public void The_hosts_death_at_an_invaders_hand_is_broadcast_and_ends_the_invasion()
        {
            Visit.AddInvader(7);
            // Peer 7 is an invader. The HostDied message carries the host's name and the killer's
            // peer and is sent before "Invasion False", and afterwards the invader list is empty.
            Assert.True(_end.Execute("Hal", 7, 1, "Ann"));
            Assert.Equal(new[] { "HostDied Hal 7", "Invasion False" }, Network.Calls);
            Assert.Equal(0, Visit.InvaderCount);
            Assert.StartsWith("Ann killed you.", Notifier.Banners.Single().Subtitle);
            Assert.Equal(new[] { "invasion_ended" }, Telemetry.Events);
        }

        [Fact]
        public void A_death_by_no_invader_names_nobody()
        {
            Visit.AddInvader(7);
            // Peer 1 is not an invader, so the broadcast carries 0 in place of a killer and the
            // banner names nobody.
            _end.Execute("Hal", 1, 1, "Hal");
            Assert.Equal("HostDied Hal 0", Network.Calls[0]);
            Assert.StartsWith("You died.", Notifier.Banners.Single().Subtitle);
        }

        [Fact]
        public void Without_invaders_a_death_ends_nothing()
        {
            // With no invaders the death returns false and nothing is sent.
            Assert.False(_end.Execute("Hal", 7, 1, "Ann"));
            Assert.Empty(Network.Calls);
        }
    }
}
