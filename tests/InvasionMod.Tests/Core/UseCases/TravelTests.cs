/*
 * Tests the searcher's side of travel. SearchOpenWorlds lists lobbies. JoinListedWorld arms a
 * world's password and hands the trip to TravelToWorld. InvadeRandomWorld repeats searches until a
 * world is joined. TravelToWorld checks the destination before leaving and announces the arrival.
 * TravelFixture builds one chain per test. Join reads Search.Results through a delegate, so a
 * search must finish before an index can be joined. Lobbies replies only when a test calls Answer
 * or Pending, so Tick calls can be placed between a request and its reply.
 */
using System.Collections.Generic;
using System.Linq;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Application.UseCases;
using InvasionMod.Core.Domain.Discovery;
using InvasionMod.Core.Domain.Travel;
using InvasionMod.Core.Domain.Visit;
using Xunit;

namespace InvasionMod.Tests.Core.UseCases
{
    /// <summary>The searcher's side, wired as ModServices joins it: search, join, random invasion, travel.</summary>
    public abstract class TravelFixture
    {
        internal readonly FakeClock Clock = new FakeClock();
        internal readonly FakeLog Log = new FakeLog();
        internal readonly FakeLobbies Lobbies = new FakeLobbies();
        internal readonly FakeSearchView View = new FakeSearchView();
        /// <summary>
        /// The local user is 40, so a world owned by 40 is this player's own: the search leaves it
        /// out and travel refuses it.
        /// </summary>
        internal readonly FakeTravel Gateway = new FakeTravel { LocalUserId = 40 };
        internal readonly FakeNetwork Network = new FakeNetwork();
        internal readonly FakeNotifier Notifier = new FakeNotifier();
        internal readonly FakeTelemetry Telemetry = new FakeTelemetry();
        internal readonly VisitSession Visit = new VisitSession();
        internal readonly PasswordBroker Passwords = new PasswordBroker();
        internal readonly SearchOpenWorlds Search;
        internal readonly TravelToWorld Travel;
        internal readonly JoinListedWorld Join;

        protected TravelFixture()
        {
            // Lobbies are compared with version "0.9.8", mod value "m1" and rank 2.
            Search = new SearchOpenWorlds(Lobbies, View, "0.9.8", () => "m1", () => 2, Log, Clock, () => Gateway.LocalUserId);
            // Rank 2 and network version 21 are what the arrival announces as "Invader 2 21".
            Travel = new TravelToWorld(Visit, Network, Gateway, Gateway, Gateway, Notifier, Log, Clock, () => 2, Telemetry, () => 21);
            Join = new JoinListedWorld(() => Search.Results, Passwords, Travel, View, Log);
        }

        /// <summary>
        /// Builds a listing for lobby 7 and world "Far" with a given verdict, without running a
        /// search.
        /// </summary>
        internal static WorldListing Listing(ulong owner, LobbyCompatibility verdict, string password = null) =>
            new WorldListing(new LobbyDescriptor { LobbyId = 7, OwnerId = owner, WorldName = "Far", WorldPassword = password }, verdict);
    }

    public class SearchOpenWorldsTests : TravelFixture
    {
        [Fact]
        public void Compatible_worlds_are_listed_first_and_the_others_keep_their_reason()
        {
            Lobbies.Add(1, version: "1.0.0");
            Lobbies.Add(2);
            Lobbies.Add(3, tier: 6);
            Lobbies.Add(4);                  // owner 40: this player's own world
            Lobbies.Add(5, active: "0");
            Search.Search();
            Lobbies.Answer(1, 2, 3, 4, 5);
            // Each compatibility outcome is covered once: lobby 1 has a different version, 3 has
            // tier 6, 4 is owned by this player and 5 is inactive.
            Search.Tick();

            // Compatible lobby 2 comes first, then the incompatible ones with their reasons.
            // Lobbies 4 and 5 are dropped.
            Assert.Equal(new ulong[] { 2, 1, 3 }, Search.Results.Select(r => r.LobbyId));
            Assert.Contains("version 1.0.0", Search.Results[1].Reason);
            Assert.Contains("rank of the host", Search.Results[2].Reason);
            Assert.True(Search.Finished);
            Assert.Equal("Worlds found. Some cannot be joined.", View.Status);
        }

        [Fact]
        public void Lobbies_whose_data_never_arrives_are_dropped_after_the_timeout()
        {
            Lobbies.Add(1);
            // Clearing Answered means lobby 1's data never arrives.
            Lobbies.Answered.Clear();
            Search.Search();
            Lobbies.Answer(1);
            Search.Tick();
            Assert.False(Search.Finished);

            // Past DataTimeout the lobby still waiting for data is dropped, and the search ends
            // with nothing found.
            Clock.Now = SearchOpenWorlds.DataTimeout + 0.5f;
            Search.Tick();
            Assert.True(Search.Finished);
            Assert.Empty(Search.Results);
            Assert.Equal("No worlds to invade right now.", View.Status);
        }

        [Fact]
        public void A_failed_list_request_ends_the_search_with_its_reason()
        {
            Search.Search();
            // A failed list result finishes the search at once, without a Tick, and the failure
            // reason appears in the status.
            Lobbies.Pending(new LobbyListResult(true, 0, null));
            Assert.True(Search.Finished);
            Assert.Equal("The search failed (ioError).", View.Status);
        }
    }

    public class JoinListedWorldTests : TravelFixture
    {
        [Fact]
        public void A_listed_world_is_joined_with_its_password_armed()
        {
            Lobbies.Add(2);
            // The world's password travels in the lobby data and is armed in Passwords when the
            // world is joined.
            Lobbies.Data[2]["invasionmod_password"] = "pw";
            Search.Search();
            Lobbies.Answer(2);
            Search.Tick();

            Assert.Equal(TravelRequestOutcome.Started, Join.Execute(0));
            Assert.True(Travel.Pending);
            // The password stays armed until Take is called.
            Assert.Equal("pw", Passwords.Take());
        }

        [Fact]
        public void An_incompatible_world_is_refused_with_its_reason()
        {
            // A blocked verdict gives null and shows its reason.
            Assert.Null(Join.Execute(Listing(20, LobbyCompatibility.Blocked("too far"))));
            Assert.Equal("Cannot join: too far.", View.Status);
            Assert.False(Travel.Pending);
            // With no search run, index 3 is outside the results and gives null.
            Assert.Null(Join.Execute(3));
        }

        [Fact]
        public void A_refused_trip_disarms_the_password()
        {
            Gateway.InWorld = false;
            // A trip refused from outside a world takes the armed password back.
            Assert.Equal(TravelRequestOutcome.NotInWorld, Join.Execute(Listing(20, LobbyCompatibility.Ok, "pw")));
            Assert.Null(Passwords.Take());
        }
    }

    public class InvadeRandomWorldTests : TravelFixture
    {
        private string _block;
        private readonly InvadeRandomWorld _random;

        public InvadeRandomWorldTests()
        {
            // A roll of 0.0 picks the first result, and _block supplies the reason that blocks a
            // start.
            _random = new InvadeRandomWorld(Search, Join, View, () => 0.0, Log, Clock, () => _block);
        }

        [Fact]
        public void A_block_refuses_the_start_with_its_reason()
        {
            _block = "You are invading another world.";
            _random.Execute();
            Assert.False(_random.Waiting);
            Assert.Equal(_block, View.Status);
            // A blocked start sends no lobby request at all.
            Assert.Equal(0, Lobbies.Requests);
        }

        [Fact]
        public void An_empty_pass_is_retried_later_and_a_found_world_is_joined()
        {
            _random.Execute();
            // The first pass finds nothing.
            Lobbies.Answer();
            _random.Tick();
            Clock.Now = InvadeRandomWorld.RetryInterval - 1f;
            _random.Tick();
            // Before RetryInterval no second request is made. Just after it a second pass starts.
            Assert.Equal(1, Lobbies.Requests);

            Clock.Now = InvadeRandomWorld.RetryInterval + 0.1f;
            _random.Tick();
            Assert.Equal(2, Lobbies.Requests);
            Lobbies.Add(2);
            Lobbies.Answer(2);
            // Search must process its reply before the random invader sees the result and joins
            // it.
            Search.Tick();
            _random.Tick();

            Assert.False(_random.Waiting);
            Assert.True(Travel.Pending);
            // The joined lobby 2 belongs to owner 20.
            Assert.Equal(20UL, _random.LastOwner);
        }

        [Fact]
        public void A_pass_steam_never_finishes_is_started_again()
        {
            _random.Execute();
            // A pass that gets no reply is restarted after SearchTimeout, which makes a second
            // request.
            Clock.Now = InvadeRandomWorld.SearchTimeout + 0.1f;
            _random.Tick();
            Assert.Equal(2, Lobbies.Requests);
        }

        [Fact]
        public void Pressing_again_stops_the_search()
        {
            _random.Execute();
            // A second press stops waiting and clears both status texts.
            _random.Execute();
            Assert.False(_random.Waiting);
            Assert.Null(View.Status);
            Assert.Null(_random.StatusText);
        }
    }

    public class TravelToWorldTests : TravelFixture
    {
        [Fact]
        public void A_trip_is_refused_without_owner_to_ones_own_world_or_from_the_menu()
        {
            // Owner 0 is unknown, owner 40 is this player's own world, and outside a world no trip
            // can start. None of these leaves a trip pending.
            Assert.Equal(TravelRequestOutcome.UnknownOwner, Travel.Request(7, 0, "Far", "Far"));
            Assert.Equal(TravelRequestOutcome.OwnWorld, Travel.Request(7, 40, "Far", "Far"));
            Gateway.InWorld = false;
            Assert.Equal(TravelRequestOutcome.NotInWorld, Travel.Request(7, 20, "Far", "Far"));
            Assert.False(Travel.Pending);
        }

        [Fact]
        public void A_different_network_version_fails_before_leaving_the_world()
        {
            // The destination's network version is 31 against the local 21. The trip fails on the
            // first tick before leaving, so Left stays 0.
            Gateway.Status = new DestinationStatus(true, 31, false, "host", 1, 10, "steam", null);
            Travel.Request(7, 20, "Far", "Far");
            Travel.Tick();

            Assert.False(Travel.Pending);
            Assert.Equal(0, Gateway.Left);
            Assert.StartsWith("Cannot join: the host has a newer version of the game.", Gateway.Errors.Single());
            Assert.Contains("travel_failed", Telemetry.Events);
        }

        [Fact]
        public void A_host_that_stays_offline_cancels_the_trip_after_the_timeout()
        {
            // An offline host keeps the trip pending until PreflightTimeout, then cancels it with
            // an error.
            Gateway.Status = DestinationStatus.Offline;
            Travel.Request(7, 20, "Far", "Far");
            Travel.Tick();
            Clock.Now = TravelToWorld.PreflightTimeout - 1f;
            Travel.Tick();
            Assert.True(Travel.Pending);

            Clock.Now = TravelToWorld.PreflightTimeout + 0.5f;
            Travel.Tick();
            Assert.False(Travel.Pending);
            Assert.Contains("no longer announcing a world", Gateway.Errors.Single());
        }

        [Fact]
        public void Escape_cancels_only_while_still_in_ones_own_world()
        {
            Travel.Request(7, 20, "Far", "Far");
            // Before the first tick the player is still in his own world, so Escape cancels. After
            // a tick has left that world, Escape is refused and the trip goes on.
            Assert.True(Travel.Cancel());
            Assert.False(Travel.Pending);

            Travel.Request(7, 20, "Far", "Far");
            Travel.Tick();
            Assert.False(Travel.Cancel());
            Assert.True(Travel.Pending);
        }

        [Fact]
        public void Arriving_marks_the_invader_and_announces_him_with_his_pact()
        {
            Travel.Request(7, 20, "Far", "Far");
            Travel.Tick();
            // With the default status the first tick leaves the world.
            Assert.Equal(1, Gateway.Left);
            Gateway.InWorld = false;
            // While the player is outside any world, ticks do not mark him as invader.
            Travel.Tick();
            Travel.Tick();
            Assert.False(Visit.IsInvader);

            Gateway.InWorld = true;
            // Back in a world, the trip ends: the player is marked as invader, "Invader 2 21" is
            // broadcast, the banner says "Invading", and an arrival event is recorded.
            Travel.Tick();
            Assert.False(Travel.Pending);
            Assert.True(Visit.IsInvader);
            Assert.Contains("Invader 2 21", Network.Calls);
            Assert.Equal("Invading", Notifier.Banners.Single().Title);
            Assert.Contains("invasion_arrived", Telemetry.Events);
        }
    }
}
