/*
 * Drives CovenantProgress with a fake store and fake telemetry. Its clock is a lambda over _now in
 * seconds, so each test moves time by assigning that field. The tests cover the day-long wait
 * after leaving a pact and the reasons a pact change is refused. They also cover the hourly
 * cooldown on tokens from the same victim and which deed earns tokens for which pact.
 */
using InvasionMod.Core.Application.UseCases;
using InvasionMod.Core.Domain.Covenants;
using InvasionMod.Core.Domain.Progression;
using Xunit;

namespace InvasionMod.Tests.Core.UseCases
{
    /// <summary>A host in his own world, at time <see cref="_now"/>; peer 1 is the local player.</summary>
    public class CovenantProgressTests : SessionFixture
    {
        private readonly FakeStore _store = new FakeStore();
        private readonly FakeTelemetry _telemetry = new FakeTelemetry();
        private readonly CovenantProgress _pact;
        private long _now = 1000;

        public CovenantProgressTests()
        {
            // The lambda reads _now on every call, so later changes to the field reach the pact
            // without rebuilding it.
            _pact = new CovenantProgress(Visit, Context, Status, _store, () => _now, Log, _telemetry);
        }

        [Fact]
        public void Leaving_a_pact_makes_the_next_change_wait_a_day()
        {
            Assert.True(_pact.Swear(Covenant.Red, true));
            Assert.True(_pact.Swear(Covenant.Blue, true));
            Assert.Equal(Covenant.Blue, _pact.Current);

            _now += 3600;
            // Leaving Red at time 1000 started the wait. An hour later, at 4600, the remaining
            // wait is 82800 seconds, which puts ChangeWaitSeconds at 86400.
            Assert.Equal(CovenantTable.WaitMessage(82800), _pact.SwearBlockReason(Covenant.None, true));
            Assert.False(_pact.Swear(Covenant.None, true));

            // At exactly the end of the wait, the change is allowed again.
            _now = 1000 + CovenantTable.ChangeWaitSeconds;
            Assert.True(_pact.Swear(Covenant.None, true));
            Assert.Equal(Covenant.None, _pact.Current);
        }

        [Fact]
        public void A_pact_is_changed_only_at_the_stones_in_ones_own_world()
        {
            Assert.Equal(CovenantTable.NoPactToRenounce, _pact.SwearBlockReason(Covenant.None, true));
            Assert.Equal(CovenantTable.GoToStones, _pact.SwearBlockReason(Covenant.Red, false));
            _pact.Swear(Covenant.Red, true);
            Assert.Equal(CovenantTable.AlreadySworn, _pact.SwearBlockReason(Covenant.Red, true));

            Visit.EnterForeignWorld(2, HostSkills.Unknown);
            // Inside a foreign world, every change is refused with the use case's own blocked
            // message.
            Assert.Equal(CovenantProgress.BlockedMessage, _pact.SwearBlockReason(Covenant.Blue, true));
        }

        [Fact]
        public void The_same_victim_earns_one_token_an_hour()
        {
            _pact.Choose(Covenant.Blue);
            Assert.Equal(CovenantTable.TokenEarned(Covenant.Blue, 1, false), _pact.OnPlayerDied(5, 1, 1, "Ann", true));
            _now += 60;
            // Sixty seconds after the first token the same victim is still cooling, while a
            // different victim earns a token at once.
            Assert.Equal(CovenantTable.TokenCooling(Covenant.Blue, "Ann"), _pact.OnPlayerDied(5, 1, 1, "Ann", true));
            _pact.OnPlayerDied(6, 1, 1, "Bo", true);
            Assert.Equal(2, _pact.Tokens(Covenant.Blue));

            _now += TokenCooldowns.CooldownSeconds;
            _pact.OnPlayerDied(5, 1, 1, "Ann", true);
            Assert.Equal(3, _pact.Tokens(Covenant.Blue));
            // Telemetry holds one event per token earned, three here.
            Assert.Equal(3, _telemetry.Events.Count);
        }

        [Fact]
        public void Each_pact_earns_only_by_its_own_deed()
        {
            _pact.Choose(Covenant.Red);
            Assert.Null(_pact.OnPlayerDied(5, 1, 1, "Ann", true));
            Assert.NotNull(_pact.OnHostSlain("Hal"));

            _pact.Choose(Covenant.Blue);
            Assert.Null(_pact.OnHostSlain("Hal"));
            Assert.Null(_pact.OnPlayerDied(5, 1, 1, "Ann", false));
            Visit.MarkInvader(2);
            // Once marked as an invader, the local player earns nothing from a kill that would
            // otherwise count.
            Assert.Null(_pact.OnPlayerDied(5, 1, 1, "Ann", true));
            Assert.Equal(0, _pact.Tokens(Covenant.Blue));
        }
    }
}
