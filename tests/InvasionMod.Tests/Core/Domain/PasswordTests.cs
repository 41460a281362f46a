/*
 * Checks the world password rules, the one-shot PasswordBroker and the network version rule.
 * Validate takes the password, a minimum length, the world name and the seed, and reports either
 * IsValid or an Error text.
 */
using InvasionMod.Core.Domain.Password;
using InvasionMod.Core.Domain.Travel;
using Xunit;

namespace InvasionMod.Tests.Core.Domain
{
    public class WorldPasswordPolicyTests
    {
        [Fact]
        public void A_long_enough_password_outside_the_world_name_and_seed_is_valid()
        {
            // "secret1" has 7 characters, at least the minimum of 5, and appears in neither
            // "Midgard" nor "seedy".
            PasswordValidation valid = WorldPasswordPolicy.Validate("secret1", 5, "Midgard", "seedy");
            Assert.True(valid.IsValid);
            Assert.Null(valid.Error);
        }

        [Theory]
        [InlineData("", "Midgard", "seed")]
        [InlineData("abc", "Midgard", "seed")]
        [InlineData("idgar", "Midgard", "seed")]
        [InlineData("seedx", "Midgard", "myseedxx")]
        public void Empty_short_or_contained_passwords_are_refused(string password, string world, string seed)
        {
            PasswordValidation result = WorldPasswordPolicy.Validate(password, 5, world, seed);
            Assert.False(result.IsValid);
            Assert.NotNull(result.Error);
        }

        [Fact]
        public void Containment_is_case_sensitive()
        {
            // "idgar" is not found in "MIDGARD", and a null seed is accepted without throwing.
            Assert.True(WorldPasswordPolicy.Validate("idgar", 5, "MIDGARD", null).IsValid);
        }
    }

    public class PasswordBrokerTests
    {
        [Fact]
        public void An_armed_password_is_handed_out_once()
        {
            PasswordBroker broker = new PasswordBroker();
            broker.Arm("secret1");
            // Take hands out the armed password and disarms it, so a second Take gives null.
            Assert.Equal("secret1", broker.Take());
            Assert.Null(broker.Take());
        }

        [Fact]
        public void Clear_and_an_empty_password_leave_nothing_armed()
        {
            PasswordBroker broker = new PasswordBroker();
            broker.Arm("secret1");
            broker.Clear();
            Assert.Null(broker.Take());
            // Arming an empty string arms nothing, so Take still gives null.
            broker.Arm("");
            Assert.Null(broker.Take());
        }
    }

    public class NetworkVersionRuleTests
    {
        [Fact]
        public void Only_the_same_network_version_may_join()
        {
            // Any difference refuses the join. The text says "newer" when the first number is the
            // larger one and "older" when it is the smaller.
            Assert.Null(NetworkVersionRule.Mismatch(35, 35));
            Assert.Contains("newer", NetworkVersionRule.Mismatch(36, 35));
            Assert.Contains("older", NetworkVersionRule.Mismatch(34, 35));
        }
    }
}
