/*
 * Runs a two-stage lobby search. Search asks the directory for up to MaxLobbies lobby ids, and
 * OnListReceived resets all state and requests each lobby's data. Tick, polled from the game
 * thread, collects the answers every PollInterval seconds until none are pending or DataTimeout
 * passes. Resolve turns each answered lobby into a WorldListing with a compatibility verdict,
 * skipping the player's own lobby and dropping those not open to invasion. Results are kept
 * compatible-first and pushed to the view after each poll, and Finished becomes true once nothing
 * is pending.
 */
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Discovery;
using InvasionMod.Core.Domain.Tiers;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Busca por Steam los mundos de otros jugadores con la invasión activada.
    /// Primero se piden las direcciones de los lobbies y después los datos de
    /// cada uno; los resultados se muestran a medida que llegan.
    /// </summary>
    public sealed class SearchOpenWorlds
    {
        /// <summary>Número máximo de lobbies que se piden.</summary>
        public const int MaxLobbies = 40;

        /// <summary>Cuánto se tolera a Steam antes de dar por descartados los lobbies que no han respondido.</summary>
        public const float DataTimeout = 12f;

        /// <summary>Cada cuánto se comprueba si los datos han llegado.</summary>
        public const float PollInterval = 0.25f;

        /// <summary>Texto mientras se espera.</summary>
        public const string SearchingMessage = "Looking for worlds to invade...";

        private readonly ILobbyDirectory _directory;
        private readonly ISearchView _view;
        /// <summary>
        /// Called for each resolved lobby, so the local fingerprint and home tier are read fresh
        /// rather than fixed at construction.
        /// </summary>
        private readonly System.Func<string> _localFingerprint;
        private readonly string _localVersion;
        private readonly System.Func<int> _homeTier;
        private readonly IModLogger _log;
        private readonly IClock _clock;
        /// <summary>
        /// Optional; when null or when it returns 0, the own-lobby check is skipped.
        /// </summary>
        private readonly System.Func<ulong> _localUser;

        private readonly List<WorldListing> _results = new List<WorldListing>();
        /// <summary>
        /// Lobby ids whose data was requested and not yet handled; Tick does nothing while this is
        /// empty.
        /// </summary>
        private readonly List<ulong> _pending = new List<ulong>();
        /// <summary>
        /// Counts lobbies dropped for any reason and is used only in the final log line; the
        /// player's own lobby is skipped without being counted.
        /// </summary>
        private int _discarded;
        private float _nextPoll;
        /// <summary>
        /// The data timeout is measured from the arrival of the list, shared by all lobbies rather
        /// than kept per lobby.
        /// </summary>
        private float _requestedAt;

        /// <summary>
        /// <paramref name="localUser"/> es la identidad Steam de este jugador: los
        /// lobbies cuyo dueño es él mismo se saltan.
        /// </summary>
        public SearchOpenWorlds(
            ILobbyDirectory directory, ISearchView view,
            string localVersion, System.Func<string> localFingerprint, System.Func<int> homeTier,
            IModLogger log, IClock clock,
            System.Func<ulong> localUser = null)
        {
            _directory = directory ?? throw new System.ArgumentNullException(nameof(directory));
            _view = view ?? throw new System.ArgumentNullException(nameof(view));
            _localVersion = localVersion ?? string.Empty;
            _localFingerprint = localFingerprint ?? throw new System.ArgumentNullException(nameof(localFingerprint));
            _homeTier = homeTier ?? throw new System.ArgumentNullException(nameof(homeTier));
            _log = log ?? throw new System.ArgumentNullException(nameof(log));
            _clock = clock ?? throw new System.ArgumentNullException(nameof(clock));
            _localUser = localUser;
        }

        /// <summary>Mundos con la invasión activada, los que se pueden unir delante.</summary>
        public IReadOnlyList<WorldListing> Results => _results;

        /// <summary>Lobbies de los que aún se espera respuesta.</summary>
        public int PendingCount => _pending.Count;

        /// <summary>True: la búsqueda ha terminado.</summary>
        public bool Finished { get; private set; }

        /// <summary>Busca. Se puede volver a ejecutar.</summary>
        public void Search()
        {
            // Finished clears at once, but the previous results stay until the list callback
            // clears them.
            Finished = false;
            _view.ShowStatus(SearchingMessage);
            _directory.RequestList(MaxLobbies, OnListReceived);
        }

        /// <summary>Lo que ha respondido el motor de red.</summary>
        public void OnListReceived(LobbyListResult list)
        {
            // Every list answer starts a fresh result set, so a new search discards the earlier
            // listings and pending lobbies.
            _results.Clear();
            _pending.Clear();
            _discarded = 0;
            _nextPoll = 0f;
            _requestedAt = _clock.Now;

            // A null list is treated the same as an I/O error.
            if (list == null || list.IoError)
            {
                _log.Warning("La busqueda fallo (ioError)");
                _view.ShowResults(_results, "The search failed (ioError).");
                Finished = true;
                return;
            }
            _log.Info("Busqueda: " + list.TotalMatching + " lobby(s) con invasionmod_active=1");
            if (list.TotalMatching > MaxLobbies)
            {
                _log.Warning(
                    "Hay " + list.TotalMatching + " lobbies abiertos y solo se piden los primeros "
                    + MaxLobbies + ". Puede que aparezcan mundos validos despues del corte.");
            }

            // Capped again at MaxLobbies in case more ids come back than were asked for; id 0 is
            // skipped and not counted as discarded.
            for (int i = 0; i < list.Lobbies.Count && _pending.Count < MaxLobbies; i++)
            {
                ulong lobby = list.Lobbies[i];
                if (lobby == 0) continue;

                // A lobby whose data request is refused is counted as discarded and never polled.
                if (_directory.RequestData(lobby))
                {
                    _pending.Add(lobby);
                    continue;
                }
                _log.Info("  Descartado: no se pudieron pedir los datos de " + lobby);
                _discarded++;
            }
            _log.Info("Pidiendo datos de " + _pending.Count + " lobby(s)");

            _view.ShowResults(_results, _pending.Count == 0 ? "No lobby answered." : SearchingMessage);
            // With nothing pending the search ends here, since Tick returns early on an empty
            // pending list.
            Finished = _pending.Count == 0;
        }

        /// <summary>Recoge los datos que van llegando. Llamarlo desde el hilo del juego.</summary>
        public void Tick()
        {
            if (_pending.Count == 0) return;

            float now = _clock.Now;
            if (now < _nextPoll) return;
            _nextPoll = now + PollInterval;

            // Past DataTimeout every remaining lobby is dropped in a single poll, even one whose
            // data has just arrived: with the list at t=0, the first poll after t=12 discards all
            // still pending.
            bool timedOut = now - _requestedAt > DataTimeout;
            var arrived = new List<WorldListing>();

            // Walks backwards so that RemoveAt does not shift the indices still to visit.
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
                var listing = Resolve(lobby);
                if (listing != null) arrived.Add(listing);
            }

            // En orden inverso para recuperar el orden en que se pidieron.
            for (int i = arrived.Count - 1; i >= 0; i--)
            {
                var listing = arrived[i];
                _results.Add(listing);
                // The logged index is the position before SortCompatibleFirst reorders the list.
                _log.Info(
                    "  [" + (_results.Count - 1) + "] " + listing.Label
                    + "  (host=" + listing.OwnerId + ", lobby=" + listing.LobbyId
                    + ", v=" + listing.OwnerVersion + (listing.Compatible ? "" : ", INCOMPATIBLE: " + listing.Reason) + ")");
            }
            // Re-sorted after each poll; compatible listings move ahead of blocked ones, and each
            // group keeps its arrival order.
            SortCompatibleFirst();
            Refresh();
        }

        /// <param name="lobby">Lobby del que llegaron los datos.</param>
        private WorldListing Resolve(ulong lobby)
        {
            var local = _localUser != null ? _localUser() : 0UL;
            // The player's own lobby returns null without being counted as discarded.
            if (local != 0UL && _directory.ReadOwner(lobby) == local)
            {
                // El lobby propio no compite.
                _log.Info("  Salteado: el lobby " + lobby + " es el del mundo propio.");
                return null;
            }
            // Only an exact "1" counts as open; a missing value drops the lobby.
            if (_directory.Read(lobby, "invasionmod_active") != "1")
            {
                _log.Info("  Descartado: el lobby " + lobby + " no esta abierto a invasiones.");
                _discarded++;
                return null;
            }

            bool locked = _directory.Read(lobby, "password") == "1";
            // A missing or non-numeric tier fails the parse, which gives the unknown tier and "?"
            // as text.
            bool parsed = int.TryParse(_directory.Read(lobby, "invasionmod_tier"), out int tier);
            var owner = _directory.ReadOwner(lobby);
            var world = _directory.Read(lobby, "name");
            var descriptor = new LobbyDescriptor
            {
                LobbyId = lobby,
                OwnerId = owner,
                WorldName = string.IsNullOrEmpty(world) ? "Unnamed world" : world,
                NeedsPassword = locked,
                WorldPassword = _directory.Read(lobby, "invasionmod_password"),
                OwnerName = owner == 0UL ? string.Empty : _directory.OwnerName(owner),
                OwnerVersion = _directory.Read(lobby, "invasionmod_version"),
                ModsFingerprint = _directory.Read(lobby, "invasionmod_mods"),
                CreativeUsed = _directory.Read(lobby, "invasionmod_creative") == "1",
                // -1 si el lobby no trae el nivel.
                Tier = parsed ? tier : -1,
                TierText = parsed ? TierScale.Name(tier) : "?",
            };

            // Version and mod fingerprint are judged first, and any block they find is kept as the
            // verdict.
            var verdict = LobbyCompatibilityPolicy.Evaluate(descriptor, _localVersion, _localFingerprint(), modsMismatchDetail: null);

            // Solo si versión y mods encajan se comprueba la distancia de nivel.
            if (verdict.Compatible)
            {
                // A null reason means the tier distance is acceptable; an unknown tier reaches
                // BlockReason as -1.
                var gap = TierGap.BlockReason(_homeTier(), descriptor.Tier);
                if (gap != null) verdict = LobbyCompatibility.Blocked(gap);
            }
            return new WorldListing(descriptor, verdict);
        }

        private void SortCompatibleFirst()
        {
            // Two lists keep the partition stable, so arrival order is kept within each group.
            var compatible = new List<WorldListing>(_results.Count);
            var blocked = new List<WorldListing>();
            foreach (var listing in _results) (listing.Compatible ? compatible : blocked).Add(listing);
            _results.Clear();
            _results.AddRange(compatible);
            _results.AddRange(blocked);
        }

        private void Refresh()
        {
            // While lobbies are still pending, the view gets the partial results with the
            // searching status and Finished stays false.
            if (_pending.Count > 0)
            {
                _view.ShowResults(_results, SearchingMessage);
                return;
            }

            Finished = true;
            if (_results.Count == 0)
            {
                _view.ShowResults(_results, "No worlds to invade right now.");
                return;
            }

            // Blocked listings only change the status text; they stay in the results and appear
            // after the compatible ones.
            int incompatible = 0;
            foreach (var listing in _results)
            {
                if (!listing.Compatible) incompatible++;
            }
            var status = "Worlds found.";
            if (incompatible > 0) status += " Some cannot be joined.";
            _view.ShowResults(_results, status);
            _log.Info("Busqueda lista: " + _results.Count + " mundo(s), " + incompatible + " bloqueados, " + _discarded + " descartados.");
        }
    }
}
