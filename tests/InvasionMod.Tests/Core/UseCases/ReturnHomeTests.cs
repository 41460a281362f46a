/*
 * Tests ReturnHome from the invader's side: going back after dying, after slaying the host, or
 * after being expelled, with every delay run through Clock and Tick. The constructor makes this
 * side a non-host invader in a foreign world. It wires ReturnHome to _menu, which fills two ports,
 * to GrantInvasionReward with a fixed 0.9 roll, and to InvaderStreak and CovenantProgress, which
 * share one store. A single call can therefore be checked for reward, streak and covenant tokens
 * together.
 */
using System.Linq;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Application.UseCases;
using InvasionMod.Core.Domain.Covenants;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Progression;
using Xunit;

namespace InvasionMod.Tests.Core.UseCases
{
    /// <summary>An invader (local peer 1) in the world of host peer 9.</summary>
    public class ReturnHomeTests : SessionFixture
    {
        private readonly FakeTravel _menu = new FakeTravel();
        private readonly FakeStash _stash = new FakeStash();
        /// <summary>
        /// The streak starts at 2: a death resets it to 0 and a host kill raises it to 3.
        /// </summary>
        private readonly FakeStore _store = new FakeStore { Streak = 2 };
        private readonly CovenantProgress _covenants;
        private readonly ReturnHome _home;

        public ReturnHomeTests()
        {
            Context.IsHost = false;
            Visit.EnterForeignWorld(2, HostSkills.Unknown);
            Visit.MarkInvader(2);
            _covenants = new CovenantProgress(Visit, Context, Status, _store, () => 1000, Log);
            _home = new ReturnHome(Visit, Context, _menu, _menu, Notifier, Log, Clock,
                new GrantInvasionReward(Visit, _stash, () => 0.9, Log), new InvaderStreak(_store), _covenants);
        }

        [Fact]
        public void A_dead_invader_leaves_after_a_short_wait_without_curtain_and_starts_home()
        {
            Assert.True(_home.RequestAfterDeath("Hal"));
            Assert.Equal("Slain by Hal. Returning to your world...", Notifier.Banners.Single().Subtitle);
            // A dead invader is not protected and keeps his equipment.
            Assert.False(_home.IsProtected);
            Assert.True(_home.KeepsEquipmentOnDeath);
            Assert.Equal(0, _store.Streak);

            // Nothing happens 0.1 s before DeathDelay. At DeathDelay the player leaves, the trip
            // is still pending while home starts, and the next tick finishes it.
            Clock.Now = ReturnHome.DeathDelay - 0.1f;
            _home.Tick();
            Assert.Equal(0, _menu.Left);
            Clock.Now = ReturnHome.DeathDelay;
            _home.Tick();
            Assert.Equal(1, _menu.Left);
            Assert.True(_home.Pending);
            _home.Tick();
            Assert.False(_home.Pending);
        }

        [Fact]
        public void Slaying_the_host_rewards_protects_and_fades_the_curtain_before_leaving()
        {
            _covenants.Choose(Covenant.Red);
            // Sender 9 matches host peer 9, so the report is accepted.
            Assert.Equal(GateAuthorityVerdict.Accepted, _home.OnHostDied(9, 9, 1, 1, "Hal"));

            string reward = _home.TakePendingReward();
            Assert.NotNull(reward);
            Assert.Single(_stash.Items);
            Assert.Contains(reward, Notifier.Banners.Single().Subtitle);
            Assert.Equal(1, _covenants.Tokens(Covenant.Red));
            Assert.Equal(3, _store.Streak);
            Assert.True(_home.IsProtected);
            // The curtain is fully clear at 0 s.
            Assert.Equal(0f, _home.CurtainAlpha);

            // Half a fade before VictoryDelay the alpha is 0.5 to three decimals, so the fade ends
            // exactly when the player leaves.
            Clock.Now = ReturnHome.VictoryDelay - ReturnHome.FadeDuration / 2f;
            Assert.Equal(0.5f, _home.CurtainAlpha, 3);
            Assert.Equal("Victory", _home.CurtainTitle);
            Clock.Now = ReturnHome.VictoryDelay;
            _home.Tick();
            Assert.Equal(1, _menu.Left);
        }

        [Fact]
        public void A_host_death_told_by_another_peer_is_ignored()
        {
            // Peer 5 is not the host, so the report is refused and leaves no trip and no banner.
            Assert.Equal(GateAuthorityVerdict.NotFromServer, _home.OnHostDied(5, 9, 1, 1, "Hal"));
            Assert.False(_home.Pending);
            Assert.Empty(Notifier.Banners);
        }

        [Fact]
        public void An_expelled_friend_leaves_and_reads_why_in_the_menu_without_going_home()
        {
            // After Reset the player re-enters without being marked as invader, which makes him a
            // friend.
            Visit.Reset();
            Visit.EnterForeignWorld(2, HostSkills.Unknown);
            _home.OnExpelled(9, 9, "rude");
            Assert.Equal("The host expels you from their world: rude.", Notifier.Messages.Single());
            // An expelled friend gets no arrival notice.
            Assert.Null(_home.TakeArrivalNotice());

            Clock.Now = ReturnHome.ExpelDelay;
            _home.Tick();
            _home.Tick();
            // The reason shown as a menu error is the same text as the in-world message.
            Assert.Equal("The host expels you from their world: rude.", _menu.Errors.Single());
            Assert.False(_home.Pending);
        }

        [Fact]
        public void A_menu_that_never_appears_gives_up_with_a_message()
        {
            _home.RequestAfterDeath(null);
            Clock.Now = ReturnHome.DeathDelay;
            _home.Tick();
            // From here the menu keeps answering that it is not ready, so the trip stays pending.
            _menu.Home = HomeStartResult.MenuNotReady;
            _home.Tick();
            Assert.True(_home.Pending);

            // Just past MenuTimeout the trip gives up and shows MenuTimeoutMessage.
            Clock.Now += ReturnHome.MenuTimeout + 0.1f;
            _home.Tick();
            Assert.False(_home.Pending);
            Assert.Equal(ReturnHome.MenuTimeoutMessage, _menu.Errors.Single());
        }

        [Fact]
        public void Only_an_invader_is_sent_home()
        {
            // On the host the call is refused and no trip starts.
            Context.IsHost = true;
            Assert.False(_home.RequestAfterDeath("Hal"));
            Assert.False(_home.Pending);
        }
    }
}
