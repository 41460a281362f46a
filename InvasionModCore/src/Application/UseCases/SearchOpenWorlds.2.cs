/*
 * Finds worlds that can be invaded. Search asks the lobby directory for up to MaxLobbies lobbies,
 * OnListReceived requests data for each and queues it as pending, and Tick, called repeatedly,
 * polls the pending ones every PollInterval seconds. Each lobby whose data arrives becomes a
 * WorldListing with a compatibility verdict, compatible worlds are kept first, and the view is
 * refreshed. Once nothing is pending, because all data arrived or DataTimeout dropped the rest,
 * Finished is set and a final status is shown.
 */
using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Discovery;
using InvasionMod.Core.Domain.Tiers;

namespace InvasionMod.Core.Application.UseCases
{
    // Interviews every lobby the relay returns and lists the ones open to invasions.
    public sealed class SearchOpenWorlds
    {
        public const int MaxLobbies = 40;
        public const float DataTimeout = 12f;
        public const float PollInterval = 0.25f;

        private readonly ILobbyDirectory _directory;
        private readonly ISearchView _view;
        private readonly Func<string> _localFingerprint;
        private readonly string _localVersion;
        private readonly Func<int> _homeTier;
        private readonly IModLogger _log;
        private readonly IClock _clock;
        // The player's own lobby can be on the list; it is skipped.
        private readonly Func<ulong> _localUser;
        private readonly List<WorldListing> _results = new List<WorldListing>();
        private readonly List<ulong> _pending = new List<ulong>();
        /// <summary>
        /// Counts lobbies dropped because their data could not be requested, they were not open, or
        /// they timed out; it appears only in the final log.
        /// </summary>
        private int _discarded;
        private float _nextPoll;
        /// <summary>
        /// The time the lobby list arrived; DataTimeout is measured from it for the whole batch,
        /// not per lobby.
        /// </summary>
        private float _requestedAt;

        public const string SearchingMessage = "Looking for worlds to invade...";

        public SearchOpenWorlds(ILobbyDirectory directory, ISearchView view, string localVersion,
                                Func<string> localFingerprint, Func<int> homeTier, IModLogger log, IClock clock,
                                Func<ulong> localUser = null)
        {
            _directory = directory ?? throw new ArgumentNullException("directory");
            _view = view ?? throw new ArgumentNullException("view");
            _localVersion = localVersion ?? string.Empty;
            _localFingerprint = localFingerprint ?? throw new ArgumentNullException("localFingerprint");
            _homeTier = homeTier ?? throw new ArgumentNullException("homeTier");
            _log = log ?? throw new ArgumentNullException("log");
            _clock = clock ?? throw new ArgumentNullException("clock");
            _localUser = localUser;
        }

        public IReadOnlyList<WorldListing> Results { get { return _results; } }
        public int PendingCount { get { return _pending.Count; } }
        public bool Finished { get; private set; }

        public void Search()
        {
            Finished = false;
            _view.ShowStatus(SearchingMessage);
            // OnListReceived is the callback, and all per-search state is reset there rather than
            // here.
            _directory.RequestList(MaxLobbies, OnListReceived);
        }

        public void OnListReceived(LobbyListResult list)
        {
            _results.Clear();
            _pending.Clear();
            _discarded = 0;
            // Zero lets the first Tick after the list poll at once.
            _nextPoll = 0f;
            _requestedAt = _clock.Now;

            if (list == null || list.IoError)
            {
                _log.Warning("La busqueda fallo (ioError)");
                _view.ShowResults(_results, "The search failed (ioError).");
                Finished = true;
                return;
            }

            _log.Info("Busqueda: " + list.TotalMatching + " lobby(s) con invasionmod_active=1");
            if (list.TotalMatching > MaxLobbies)
                _log.Warning("Hay " + list.TotalMatching + " lobbies abiertos y solo se piden los primeros " + MaxLobbies + ". Puede que aparezcan mundos validos despues del corte.");

            // Stops once MaxLobbies are pending. An id of 0 is skipped without counting as
            // discarded.
            for (int i = 0; i < list.Lobbies.Count && _pending.Count < MaxLobbies; i++)
            {
                ulong candidate = list.Lobbies[i];
                if (candidate == 0) continue;

                if (!_directory.RequestData(candidate))
                {
                    _log.Info("  Descartado: no se pudieron pedir los datos de " + candidate);
                    _discarded++;
                    continue;
                }

                _pending.Add(candidate);
            }

            _log.Info("Pidiendo datos de " + _pending.Count + " lobby(s)");
            _view.ShowResults(_results, _pending.Count == 0 ? "No lobby answered." : SearchingMessage);
            // With nothing pending Tick returns immediately, so the search has to be marked
            // finished here.
            Finished = _pending.Count == 0;
        }

        public void Tick()
        {
            if (_pending.Count == 0) return;

            float now = _clock.Now;
            if (now < _nextPoll) return;
            _nextPoll = now + PollInterval;

            // Past the timeout every remaining lobby is discarded, even one whose data has
            // arrived. For example, a list received at 5 and a poll at 17.3 gives 12.3 > 12.
            bool timedOut = now - _requestedAt > DataTimeout;
            var arrived = new List<WorldListing>();

            // Walks backwards so RemoveAt does not shift lobbies still to be visited.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                ulong lobby = _pending[i];
                if (!timedOut && !_directory.HasData(lobby)) continue;

                _pending.RemoveAt(i);
                if (timedOut)
                {
                    _discarded++;
                    continue;
                }

                WorldListing world = Resolve(lobby);
                if (world != null) arrived.Add(world);
            }

            // HasData flips per lobby, so one Tick can bring in several at once. Each is logged
            // with its position in the results.
            for (int i = arrived.Count - 1; i >= 0; i--)
            {
                // Arrivals were collected in reverse pending order, so reading them backwards
                // appends them in list order.
                WorldListing world = arrived[i];
                _results.Add(world);
                _log.Info("  [" + (_results.Count - 1) + "] " + world.Label
                    + "  (host=" + world.OwnerId + ", lobby=" + world.LobbyId
                    + ", v=" + world.OwnerVersion + (world.Compatible ? string.Empty : ", INCOMPATIBLE: " + world.Reason) + ")");
            }

            // Sorted again after every batch, so a logged position can later shift when blocked
            // worlds move behind newer compatible ones.
            SortCompatibleFirst();
            Refresh();
        }

        WorldListing Resolve(ulong lobby)
        {
            ulong local = _localUser == null ? 0UL : _localUser();
            // The player's own lobby is dropped without counting as discarded. With no local user
            // function, or an id of 0, no lobby is treated as the player's own.
            if (local != 0 && _directory.ReadOwner(lobby) == local)
            {
                _log.Info("  Salteado: el lobby " + lobby + " es el del mundo propio.");
                return null;
            }

            if (_directory.Read(lobby, "invasionmod_active") != "1")
            {
                _log.Info("  Descartado: el lobby " + lobby + " no esta abierto a invasiones.");
                _discarded++;
                return null;
            }

            string raw = _directory.Read(lobby, "password");
            // Only the exact text "1" marks a password; any other value reads as none.
            bool needsPassword = raw == "1";

            int tier;
            // A tier that does not parse becomes -1, with "?" as its text.
            bool parsed = int.TryParse(_directory.Read(lobby, "invasionmod_tier"), out tier);

            ulong owner = _directory.ReadOwner(lobby);

            string worldName = _directory.Read(lobby, "name");

            var descriptor = new LobbyDescriptor
            {
                LobbyId = lobby,
                OwnerId = owner,
                WorldName = string.IsNullOrEmpty(worldName) ? "Unnamed world" : worldName,
                NeedsPassword = needsPassword,
                WorldPassword = _directory.Read(lobby, "invasionmod_password"),
                OwnerName = owner != 0 ? _directory.OwnerName(owner) : string.Empty,
                OwnerVersion = _directory.Read(lobby, "invasionmod_version"),
                ModsFingerprint = _directory.Read(lobby, "invasionmod_mods"),
                CreativeUsed = _directory.Read(lobby, "invasionmod_creative") == "1",
                Tier = parsed ? tier : -1,
                TierText = parsed ? TierScale.Name(tier) : "?",
            };

            // The tier gap check runs only when the lobby is otherwise compatible, so an
            // incompatible listing keeps its first reason.
            LobbyCompatibility compatibility = LobbyCompatibilityPolicy.Evaluate(descriptor, _localVersion, _localFingerprint(), null);
            if (compatibility.Compatible)
            {
                string tierBlock = TierGap.BlockReason(_homeTier(), descriptor.Tier);
                if (tierBlock != null) compatibility = LobbyCompatibility.Blocked(tierBlock);
            }
            return new WorldListing(descriptor, compatibility);
        }

        void SortCompatibleFirst()
        {
            // Splits the results into compatible and blocked while keeping each group's existing
            // order.
            var compatible = new List<WorldListing>(_results.Count);
            var blocked = new List<WorldListing>();
            foreach (WorldListing world in _results)
                (world.Compatible ? compatible : blocked).Add(world);

            _results.Clear();
            _results.AddRange(compatible);
            _results.AddRange(blocked);
        }

        void Refresh()
        {
            if (_pending.Count > 0)
            {
                _view.ShowResults(_results, SearchingMessage);
                return;
            }

            // Reached only when nothing is pending; apart from OnListReceived, this is the only
            // place Finished becomes true.
            Finished = true;

            if (_results.Count == 0)
            {
                _view.ShowResults(_results, "No worlds to invade right now.");
                return;
            }

            int blocked = 0;
            foreach (WorldListing world in _results)
                if (!world.Compatible) blocked++;

            string status = "Worlds found.";
            // Blocked worlds stay listed, and the status only warns that some cannot be joined.
            if (blocked > 0) status += " Some cannot be joined.";

            _view.ShowResults(_results, status);
            _log.Info("Busqueda lista: " + _results.Count + " mundo(s), " + blocked + " bloqueados, " + _discarded + " descartados.");
        }
    }
}
