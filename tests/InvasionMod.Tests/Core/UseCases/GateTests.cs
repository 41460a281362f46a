/*
 * Tests the use cases that gate a visit. EnforceProgressionGate sweeps out and blocks items above
 * the world tier, and ReceiveWorldGate accepts the host's tier and hands it to that filter.
 * ReportGateCompliance sends one report after the filter has run, CapVisitorStats caps skills and
 * food, and RestoreStashedItems brings stashed items back. GateFixture wires all of them to shared
 * doubles and one VisitSession, so a change made through one use case is seen by the others in the
 * same test.
 */
using System.Collections.Generic;
using System.Linq;
using InvasionMod.Core.Application.UseCases;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.Visit;
using Xunit;

namespace InvasionMod.Tests.Core.UseCases
{
    /// <summary>A visitor in a tier-2 world; bronze is tier 2, iron tier 3, and quality above 2 adds a tier.</summary>
    public abstract class GateFixture
    {
        internal readonly FakeClock Clock = new FakeClock();
        internal readonly FakeLog Log = new FakeLog();
        internal readonly FakeContext Context = new FakeContext();
        internal readonly FakeNotifier Notifier = new FakeNotifier();
        internal readonly FakeInventory Inventory = new FakeInventory();
        internal readonly FakeStash Stash = new FakeStash();
        internal readonly FakeNetwork Network = new FakeNetwork();
        internal readonly VisitSession Visit = new VisitSession();
        internal readonly ProgressionGate Gate = new FakeTiers(("bronze", 2), ("iron", 3)).Gate();
        internal readonly EnforceProgressionGate Filter;

        protected GateFixture()
        {
            // Entering a tier-2 foreign world here means every test starts as a non-host visitor
            // who is not yet an invader.
            Filter = new EnforceProgressionGate(Inventory, Stash, Gate, Visit, Context, Notifier, Log, Clock);
            Visit.EnterForeignWorld(2, HostSkills.Unknown);
        }
    }

    public class EnforceProgressionGateTests : GateFixture
    {
        [Fact]
        public void An_invader_has_items_above_the_tier_unequipped_and_stashed_counting_quality()
        {
            Visit.MarkInvader(2);
            // Plain bronze stays, equipped iron is above tier 2, and bronze at quality 3 counts as
            // tier 3, so two items go.
            Inventory.With("bronze", equipped: true).With("iron", equipped: true).With("bronze", quality: 3);

            Assert.Equal(2, Filter.Apply());
            // The stash holds the items in reverse inventory order, last slot first, and the
            // stashed bronze keeps its quality of 3.
            Assert.Equal(new[] { "prefab_bronze", "prefab_iron" }, Stash.Items.Select(i => i.Name));
            Assert.Equal(3, Stash.Items[0].Quality);
            // Only the equipped item that leaves is unequipped; the first bronze was equipped too
            // but is within the tier.
            Assert.Equal(new[] { "iron" }, Inventory.Unequipped);
            Assert.Equal("bronze", Inventory.Entries.Single().Name);
            Assert.Equal(1, Inventory.Saves);
            Assert.StartsWith("2 item(s) were set aside", Notifier.Messages.Single());
        }

        [Fact]
        public void Only_an_invader_is_gated_and_pickups_count_quality()
        {
            Inventory.With("iron");
            Assert.Equal(0, Filter.Apply());
            Assert.False(Filter.ShouldBlock("iron", 1));

            Visit.MarkInvader(2);
            Assert.False(Filter.ShouldBlock("bronze"));
            // The same bronze passes at its default quality but is blocked at quality 3.
            Assert.True(Filter.ShouldBlock("bronze", 3));
            Context.IsHost = true;
            // A host is never gated, even for iron above the tier.
            Assert.False(Filter.ShouldBlock("iron"));
        }

        [Fact]
        public void Nothing_leaves_the_inventory_when_the_stash_refuses_it()
        {
            Visit.MarkInvader(2);
            Inventory.With("iron");
            Stash.Refuse = true;
            // The stash is written before anything is removed, so a refused write leaves the
            // inventory whole.
            Assert.Equal(0, Filter.Apply());
            Assert.Single(Inventory.Entries);
        }

        [Fact]
        public void The_sweep_runs_at_most_every_interval()
        {
            Visit.MarkInvader(2);
            Filter.Tick();
            Inventory.With("iron");
            // The interval is measured from time 0, where the first Tick ran, so an item added
            // just before the interval ends survives.
            Clock.Now = EnforceProgressionGate.SweepInterval - 0.1f;
            Filter.Tick();
            Assert.Single(Inventory.Entries);
            Clock.Now = EnforceProgressionGate.SweepInterval;
            // At exactly one interval the sweep runs, so the boundary itself counts as due.
            Filter.Tick();
            Assert.Empty(Inventory.Entries);
        }
    }

    public class ReceiveWorldGateTests : GateFixture
    {
        private readonly VisitSession _fresh = new VisitSession();

        [Fact]
        public void Only_the_host_sets_the_gate()
        {
            var gate = new ReceiveWorldGate(_fresh, Context, Filter, Log);
            // The last two arguments differ, so the gate is rejected as not coming from the
            // server.
            Assert.Equal(GateAuthorityVerdict.NotFromServer, gate.Execute(1, HostSkills.Unknown, 5, 9));
            Context.IsHost = true;
            // With matching arguments but the local player as host, the gate is refused and the
            // fresh session stays out of any foreign world.
            Assert.Equal(GateAuthorityVerdict.LocalIsHost, gate.Execute(1, HostSkills.Unknown, 9, 9));
            Assert.False(_fresh.InForeignWorld);
        }

        [Fact]
        public void The_hosts_tier_is_clamped_and_applied_at_once()
        {
            Visit.MarkInvader(2);
            Inventory.With("bronze");
            var gate = new ReceiveWorldGate(Visit, Context, Filter, Log);

            // A tier of -4 is clamped up to TierScale.Min, and the filter runs at once, stashing
            // bronze because it is above that tier.
            Assert.Equal(GateAuthorityVerdict.Accepted, gate.Execute(-4, HostSkills.Unknown, 9, 9));
            Assert.Equal(TierScale.Min, Visit.Tier);
            Assert.Equal("prefab_bronze", Stash.Items.Single().Name);

            gate.Execute(99, HostSkills.Unknown, 9, 9);
            // A tier of 99 is clamped down to TierScale.Max.
            Assert.Equal(TierScale.Max, Visit.Tier);
        }
    }

    public class ReportGateComplianceTests : GateFixture
    {
        private readonly ReportGateCompliance _report;

        public ReportGateComplianceTests()
        {
            _report = new ReportGateCompliance(Visit, Context, Inventory, Gate, Filter, Network, "0.9.8", () => "m1", Log);
        }

        [Fact]
        public void An_invader_reports_once_after_the_filter_ran()
        {
            Visit.MarkInvader(2);
            Inventory.With("bronze").With("iron");
            _report.OnGateAccepted();

            // The first Tick sends the report, and the second sends nothing more.
            Assert.True(_report.Tick());
            Assert.False(_report.Tick());
            VisitorReport sent = Network.Reports.Single();
            // The highest item tier is 2 because the filter has already stashed the iron, which
            // leaves one item in the stash.
            Assert.Equal(("0.9.8", "m1", 2, 2), (sent.ModVersion, sent.ModsFingerprint, sent.AppliedTier, sent.HighestItemTier));
            Assert.Single(Stash.Items);
        }

        [Fact]
        public void A_friend_of_the_host_keeps_his_items_and_reports_their_tier_with_quality()
        {
            Inventory.With("bronze", quality: 4);
            _report.OnGateAccepted();
            _report.Tick();
            // A non-invader keeps bronze at quality 4 and reports it as tier 4, two above its base
            // tier of 2.
            Assert.Equal(4, Network.Reports.Single().HighestItemTier);
            Assert.Empty(Stash.Items);
        }

        [Fact]
        public void The_report_waits_for_a_player_and_is_dropped_on_the_host()
        {
            Inventory.HasLocalPlayer = false;
            _report.OnGateAccepted();
            Assert.False(_report.Tick());
            // Without a local player, the report stays pending for a later Tick.
            Assert.True(_report.Pending);

            Context.IsHost = true;
            Assert.False(_report.Tick());
            // Once the local player is the host, the pending report is dropped instead of sent.
            Assert.False(_report.Pending);
            Assert.Empty(Network.Reports);
        }
    }

    public class CapVisitorStatsTests : GateFixture
    {
        [Fact]
        public void Only_an_invaders_skills_and_food_are_capped()
        {
            Visit.EnterForeignWorld(2, new HostSkills(new[] { new KeyValuePair<int, float>(1, 20f) }, 10));
            var caps = new CapVisitorStats(Visit, Context, Gate, Notifier, Log);
            // A non-invader is left alone: the skill stays at 50 and iron food counts.
            Assert.Equal(50f, caps.CapSkill(1, 50f));
            Assert.True(caps.FoodCounts("iron"));

            Visit.MarkInvader(2);
            // For an invader, with the host at 20 in skill 1 and 10 as the second HostSkills
            // value, a skill of 50 is capped to 30.
            Assert.Equal(30f, caps.CapSkill(1, 50f));
            Assert.False(caps.FoodCounts("iron"));
            Assert.False(caps.FoodCounts("iron"));
            Assert.True(caps.FoodCounts("bronze"));
            // Two refused iron foods produce a single notice.
            Assert.Single(Notifier.Messages);
        }
    }

    public class RestoreStashedItemsTests : GateFixture
    {
        private readonly FakeGrave _grave = new FakeGrave();
        private readonly RestoreStashedItems _restore;

        public RestoreStashedItemsTests()
        {
            _restore = new RestoreStashedItems(Inventory, Stash, _grave, Log);
        }

        [Fact]
        public void Items_go_to_the_inventory_then_a_grave_and_the_rest_stay_stashed()
        {
            Stash.Items = new[] { "a", "b", "c", "d" }.Select(FakeStash.Item).ToList();
            Inventory.Room = 2;
            _grave.Room = 1;

            // Execute returns 4 here, the number of items the stash held.
            Assert.Equal(4, _restore.Execute());
            // With room for two, a and b go to the inventory, c fills the grave's one place and d
            // is written back to the stash.
            Assert.Equal(new[] { "a", "b" }, Inventory.Added.Select(i => i.Name));
            Assert.Equal("c", _grave.Buried.Single().Name);
            Assert.Equal((1, 1), (_restore.Buried, _restore.NotDelivered));
            Assert.Equal("d", Stash.Items.Single().Name);
            // The profile is saved once for the whole restore.
            Assert.Equal(1, Inventory.Saves);
        }

        [Fact]
        public void A_stash_delivered_whole_is_emptied()
        {
            Stash.Items = new[] { "a" }.Select(FakeStash.Item).ToList();
            _restore.Execute();
            Assert.Empty(Stash.Items);
            Assert.Equal((0, 0), (_restore.Buried, _restore.NotDelivered));
        }

        [Fact]
        public void The_arrival_message_names_the_reward_and_where_things_went()
        {
            // With nothing buried, the first count includes the reward, so 3 becomes 2 set-aside
            // items.
            Assert.Equal("Invasion reward: Idol. It is in your inventory. 2 item(s) set aside are back too.",
                RestoreStashedItems.ArrivalMessage(3, 0, 0, "Idol"));
            // With one item buried, the reward may be in the tombstone, so both delivered items
            // are counted as returned.
            Assert.Equal("2 item(s) from your last invasion are back in your inventory. "
                + "Your inventory is full: 1 item(s), maybe your reward (Idol), are in a tombstone at your feet.",
                RestoreStashedItems.ArrivalMessage(2, 1, 0, "Idol"));
            // Nothing delivered and no reward gives no message.
            Assert.Null(RestoreStashedItems.ArrivalMessage(0, 0, 0, null));
        }
    }
}
