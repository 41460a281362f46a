/*
 * Tests the PvP and kill-reward use cases, which read invasion state through
 * InvasionStatusProvider. SessionFixture builds that provider over the same VisitSession, Context
 * and Clock the tests change. KeepInvasionPvp forces PvP on while invaders exist and accepts
 * invasion-state messages only from the host. ToggleManualPvp flips and broadcasts manual PvP
 * unless an invasion locks it. GrantKillReward draws a reward with a fixed 0.5 roll and sends it
 * to the bag, the stash, or home.
 */
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Application.UseCases;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Rewards;
using InvasionMod.Core.Domain.Visit;
using Xunit;

namespace InvasionMod.Tests.Core.UseCases
{
    public abstract class SessionFixture
    {
        internal readonly FakeClock Clock = new FakeClock();
        internal readonly FakeLog Log = new FakeLog();
        internal readonly FakeContext Context = new FakeContext { IsHost = true, RemotePeerCount = 1 };
        internal readonly FakeNotifier Notifier = new FakeNotifier();
        internal readonly FakeNetwork Network = new FakeNetwork();
        internal readonly FakePlayer Player = new FakePlayer();
        internal readonly VisitSession Visit = new VisitSession();
        internal readonly InvasionStatusProvider Status;

        protected SessionFixture()
        {
            // Status is built in the constructor because a field initializer cannot refer to the
            // other instance fields.
            Status = new InvasionStatusProvider(Visit, Context, Clock);
        }
    }

    public class KeepInvasionPvpTests : SessionFixture
    {
        private readonly KeepInvasionPvp _keep;

        public KeepInvasionPvpTests()
        {
            _keep = new KeepInvasionPvp(Visit, Status, Player, Log);
        }

        [Fact]
        public void Pvp_is_forced_during_an_invasion_and_restored_after_it()
        {
            // The player starts with PvP off. One invader turns it on at the next tick, and
            // removing the last invader turns it off again.
            Visit.AddInvader(5);
            _keep.Tick();
            Assert.True(Player.IsPvpEnabled);

            Visit.RemoveInvader(5);
            _keep.Tick();
            Assert.False(Player.IsPvpEnabled);
        }

        [Fact]
        public void Only_the_host_says_whether_the_world_is_invaded()
        {
            // A sender of 5 does not match the server peer 9, so the message is refused and the
            // world stays uninvaded. Once the sender matches, the message is accepted.
            Assert.Equal(GateAuthorityVerdict.NotFromServer, _keep.OnInvasionState(true, 5, 9, false));
            Assert.False(Visit.WorldInvaded);
            Assert.Equal(GateAuthorityVerdict.Accepted, _keep.OnInvasionState(true, 9, 9, false));
            Assert.True(Visit.WorldInvaded);
        }
    }

    public class ToggleManualPvpTests : SessionFixture
    {
        [Fact]
        public void The_pvp_key_flips_pvp_for_everyone_unless_an_invasion_locks_it()
        {
            var toggle = new ToggleManualPvp(Visit, Context, Status, Network, Player, Notifier);
            // Outside an invasion the key sets manual PvP, enables it locally and broadcasts "Pvp
            // True".
            Assert.Equal(PvpToggleOutcome.Sent, toggle.Execute());
            Assert.True(Visit.PvpManual);
            Assert.True(Player.IsPvpEnabled);
            Assert.Equal(new[] { "Pvp True" }, Network.Calls);

            Visit.AddInvader(5);
            Assert.Equal(PvpToggleOutcome.LockedByInvasion, toggle.Execute());
            Assert.True(Visit.PvpManual);
            // The lock leaves the manual flag unchanged. The single message is the lock notice,
            // since the sent path notified nothing.
            Assert.Single(Notifier.Messages);
        }
    }

    public class GrantKillRewardTests : SessionFixture
    {
        private readonly FakeInventory _inventory = new FakeInventory();
        private readonly FakeStash _stash = new FakeStash();
        private readonly GrantKillReward _reward;
        /// <summary>
        /// The expected name comes from the same 0.5 roll that the reward delegate below returns,
        /// so the drawn reward and the text agree.
        /// </summary>
        private readonly string _name = KillRewardTable.DisplayName(KillRewardTable.Pick(0.5));

        public GrantKillRewardTests()
        {
            _reward = new GrantKillReward(Visit, Status, _inventory, _stash, () => 0.5, Log);
            // Peer 5 is an invader in every test here.
            Visit.AddInvader(5);
        }

        [Fact]
        public void The_hosts_kill_of_an_invader_puts_a_stack_in_his_bag()
        {
            Assert.Equal(GrantKillReward.InInventory(_name), _reward.Execute(5, 1, 1));
            // The drawn reward arrives as one stack of 50 in the bag.
            Assert.Equal(50, _inventory.Added[0].Stack);
            Assert.Empty(_stash.Items);
        }

        [Fact]
        public void A_full_bag_sends_the_reward_to_the_stash()
        {
            // With no room left in the bag, the reward goes to the stash and the message says the
            // bag was full.
            _inventory.Room = 0;
            Assert.Equal(GrantKillReward.InventoryFull(_name), _reward.Execute(5, 1, 1));
            Assert.Single(_stash.Items);
        }

        [Fact]
        public void An_invaders_kill_is_delivered_at_home()
        {
            // This side becomes a non-host invader in a foreign world. Its kill reward goes only
            // to the stash, to be delivered at home.
            Context.IsHost = false;
            Visit.EnterForeignWorld(2, HostSkills.Unknown);
            Visit.MarkInvader(2);
            Assert.Equal(GrantKillReward.AtHome(_name), _reward.Execute(9, 1, 1));
            Assert.Empty(_inventory.Added);
            Assert.Single(_stash.Items);
        }

        [Fact]
        public void Only_ones_own_kill_of_another_during_an_invasion_is_rewarded()
        {
            // Traced: a third argument of 7 against 1 gives null, a victim of 1 who is not an
            // invader gives null, and after peer 5 is removed there is no invasion left, so the
            // result is null. None of these touched the stash.
            Assert.Null(_reward.Execute(5, 1, 7));
            Assert.Null(_reward.Execute(1, 1, 1));
            Visit.RemoveInvader(5);
            Assert.Null(_reward.Execute(5, 1, 1));
            Assert.Empty(_stash.Items);
        }
    }
}
