/*
 * Tests ShipTelemetry, which queues event and error lines and ships them from Tick over a
 * transport, signing up for an identity before the first batch. The test drives time through _now,
 * the on/off switch through _enabled, and counts ids handed out through _ids. The transport
 * records each URL and request and answers only when the test calls Answer, so each request stays
 * open until the test resolves it.
 */
using System;
using InvasionMod.Core.Application.UseCases;
using Xunit;

namespace InvasionMod.Tests.Core.UseCases
{
    public class ShipTelemetryTests
    {
        /// <summary>
        /// A sign-up reply. Its refresh token is saved and its id token becomes the bearer.
        /// </summary>
        private const string SignedUp = "{\"idToken\":\"tok\",\"localId\":\"uid\",\"refreshToken\":\"ref\",\"expiresIn\":\"3600\"}";
        private readonly FakeTransport _net = new FakeTransport();
        private readonly ShipTelemetry _telemetry;
        private float _now;
        private bool _enabled = true;
        private int _ids;

        public ShipTelemetryTests()
        {
            // The listed folder is what gets scrubbed from shipped text.
            _telemetry = new ShipTelemetry("key", "proj", "0.9.8", _net, _net, new FakeLog(), () => _now,
                () => new DateTime(2026, 1, 1), () => _enabled, new[] { @"C:\Users\bob" }, "s1", () => (++_ids).ToString());
        }

        private void Events(int count)
        {
            for (int i = 0; i < count; i++) _telemetry.Event("e", "d");
        }

        [Fact]
        public void Lines_are_signed_up_for_then_shipped_in_batches()
        {
            Events(25);
            _telemetry.Tick();
            // The first tick only signs up. Answering it saves the refresh token.
            Assert.Contains("accounts:signUp", _net.Urls[0]);
            _net.Answer(200, SignedUp);
            Assert.Equal("ref", _net.Saved);

            _telemetry.Tick();
            Assert.Contains("documents:commit", _net.Urls[1]);
            Assert.Equal("tok", _net.Bearer);
            _net.Answer(200);
            // One batch ships 20 of the 25 lines, with one id per shipped line, and leaves 5
            // queued.
            Assert.Equal((20, 5, 20), (_telemetry.Sent, _telemetry.Queued, _ids));

            // The remaining 5 wait for FlushInterval: one second early there is no third request,
            // and at FlushInterval the rest are shipped.
            _now = ShipTelemetry.FlushInterval - 1f;
            _telemetry.Tick();
            Assert.Equal(2, _net.Urls.Count);
            _now = ShipTelemetry.FlushInterval;
            _telemetry.Tick();
            _net.Answer(200);
            Assert.Equal((25, 0), (_telemetry.Sent, _telemetry.Queued));
        }

        [Fact]
        public void The_users_folders_are_scrubbed_from_what_is_shipped()
        {
            _telemetry.Error(@"failed at C:\Users\bob\mods\x.dll");
            _telemetry.Tick();
            _net.Answer(200, SignedUp);
            _telemetry.Tick();
            Assert.DoesNotContain("bob", _net.Body);
            // The user's folder is replaced with "<user>" in the body.
            Assert.Contains("<user>", _net.Body);
        }

        [Fact]
        public void Failures_back_off_doubling_the_wait()
        {
            Events(1);
            _telemetry.Tick();
            _net.Answer(500);
            // After a 500 the wait is BaseBackoff.
            _now = ShipTelemetry.BaseBackoff - 1f;
            _telemetry.Tick();
            Assert.Single(_net.Urls);

            _now = ShipTelemetry.BaseBackoff;
            _telemetry.Tick();
            // A status of 0 also counts as a failure and doubles the wait. The next request is due
            // at BaseBackoff + 2 × BaseBackoff = 3 × BaseBackoff.
            _net.Answer(0);
            _now = 3 * ShipTelemetry.BaseBackoff - 1f;
            _telemetry.Tick();
            Assert.Equal(2, _net.Urls.Count);
            _now = 3 * ShipTelemetry.BaseBackoff;
            _telemetry.Tick();
            Assert.Equal(3, _net.Urls.Count);
        }

        [Fact]
        public void A_refused_saved_identity_is_dropped_for_a_new_one()
        {
            // A saved identity is refreshed first. A 400 reply erases it, and the next tick signs
            // up anew.
            _net.Saved = "old";
            Events(1);
            _telemetry.Tick();
            Assert.Contains("securetoken", _net.Urls[0]);
            _net.Answer(400);
            Assert.Null(_net.Saved);
            _telemetry.Tick();
            Assert.Contains("accounts:signUp", _net.Urls[1]);
        }

        [Fact]
        public void Switched_off_it_keeps_and_ships_nothing()
        {
            Events(3);
            // Switching off drops what is queued and ignores later lines.
            _enabled = false;
            _telemetry.Tick();
            Events(3);
            Assert.Equal(0, _telemetry.Queued);
            Assert.Empty(_net.Urls);
        }

        [Fact]
        public void The_same_error_is_kept_at_most_three_times()
        {
            for (int i = 0; i < 5; i++) _telemetry.Error("boom");
            // Five identical errors leave only MaxRepeats in the queue.
            Assert.Equal(ShipTelemetry.MaxRepeats, _telemetry.Queued);
        }
    }
}
