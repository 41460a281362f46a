using System;
using InvasionMod.Core.Domain.Discovery;
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Keeps searching until it finds an open world, and then walks into it.
    /// </summary>
    public sealed class InvadeRandomWorld
    {
        /// <summary>Seconds between passes.</summary>
        public const float RetryInterval = 15f;

        /// <summary>Past this, assume Steam swallowed the result and do it again.</summary>
        public const float SearchTimeout = 30f;
        readonly SearchOpenWorlds _search;
        readonly JoinListedWorld _join;
        readonly ISearchView _view;
        readonly Func<double> _random;
        readonly IModLogger _log;
        readonly IClock _clock;
        readonly Func<string> _blockReason;
        bool _waiting;
        bool _searching;
        float _startedAt;
        float _searchStartedAt;
        float _nextSearchAt;
        /// <summary>
        /// Passes in this search, counting timed-out restarts. The logs use it.
        /// </summary>
        int _rounds;

        /// <summary>Owner of the world chosen last time, to avoid landing on the same one twice.</summary>
        ulong _lastOwner;
        public InvadeRandomWorld(SearchOpenWorlds search, JoinListedWorld join, ISearchView view,
            Func<double> random, IModLogger log, IClock clock, Func<string> blockReason)
        {
            _search = search ?? throw new ArgumentNullException("search");
            _join = join ?? throw new ArgumentNullException("join");
            _view = view ?? throw new ArgumentNullException("view");
            _random = random ?? throw new ArgumentNullException("random");
            _log = log ?? throw new ArgumentNullException("log");
            _clock = clock ?? throw new ArgumentNullException("clock");
            _blockReason = blockReason ?? throw new ArgumentNullException("blockReason");
        }

        /// <summary>True while the button is searching.</summary>
        public bool Waiting { get { return _waiting; } }

        /// <summary>Who the last world was, zero when there has been none.</summary>
        public ulong LastOwner { get { return _lastOwner; } }

        /// <summary>"Attempting to invade..." with the dots stepping on each second,
        /// followed by the elapsed minutes and seconds.</summary>
        public static string SearchingStatus(float elapsed)
        {
            int seconds = elapsed < 0f ? 0 : (int)elapsed;
            // For example, 125.7 s gives 125 s: 1 + 125 % 3 = 3 dots and "2:05". A negative value
            // shows "." and "0:00".
            string dots = new string('.', 1 + seconds % 3);
            return "Attempting to invade" + dots + "\n" + (seconds / 60) + ":" + (seconds % 60).ToString("00");
        }

        /// <summary>
        /// What the button must say while it is searching, or null when it is not.
        /// </summary>
        public string StatusText
        {
            get { return _waiting ? SearchingStatus(_clock.Now - _startedAt) : null; }
        }
        /// <summary>
        /// Toggles: with nothing running it starts looking, and while it is
        /// looking it stops.
        /// </summary>
        public void Execute()
        {
            if (_waiting)
            {
                // Pressing the button while searching stops it, whatever the block reason says.
                Cancel(null);
                return;
            }
            // Only the start is blocked: stopping has to work from everywhere.
            string blocked = _blockReason();
            if (blocked != null)
            {
                _view.ShowStatus(blocked);
                return;
            }
            _waiting = true;
            _rounds = 0;
            _startedAt = _clock.Now;
            _log.Info("Invasion al azar: buscando mundos.");
            StartSearch();
            ShowSearching();
        }

        /// <summary>Gives up the search and, when a reason is given, says why on the
        /// same label.</summary>
        public void Cancel(string reason = null)
        {
            if (!_waiting)
            {
                return;
            }
            _log.Info("Invasion al azar: se dejo de buscar despues de "
                + (int)(_clock.Now - _startedAt) + " s y " + _rounds + " busqueda(s)"
                + (reason == null ? "." : ": " + reason));
            // Reset leaves the label alone. ShowStatus(null) clears it when no reason is given.
            Reset();
            _view.ShowStatus(reason);
        }

        public void Reset()
        {
            _waiting = false;
            _searching = false;
        }
        /// <summary>
        /// Driven every frame while waiting. Searches again on an interval rather
        /// than once, and retries a pass that never finished.
        /// </summary>
        public void Tick()
        {
            if (!_waiting)
            {
                return;
            }
            float now = _clock.Now;
            if (_searching)
            {
                // The wait between passes starts only after a pass finishes without a match, so
                // passes never overlap.
                if (_search.Finished)
                {
                    _searching = false;
                    if (TryTravel())
                    {
                        return;
                    }
                    _nextSearchAt = now + RetryInterval;
                }
                else if (now - _searchStartedAt > SearchTimeout)
                {
                    // A callback that never came back would freeze this for ever.
                    _log.Warning("Invasion al azar: Steam no termino la busqueda en "
                        + (int)SearchTimeout + " s, se reintenta.");
                    // A timed-out pass is started again at once and counts as another round.
                    StartSearch();
                }
            }
            else if (now >= _nextSearchAt)
            {
                // The first pass starts in Execute. Later ones start here once RetryInterval has
                // passed since the last empty result.
                StartSearch();
            }
            ShowSearching();
        }
        void StartSearch()
        {
            _searching = true;
            _rounds++;
            _searchStartedAt = _clock.Now;
            _search.Search();
        }
        void ShowSearching()
        {
            _view.ShowStatus(StatusText);
        }
        bool TryTravel()
        {
            // The last owner is passed in, but the chosen world can still be theirs.
            WorldListing chosen = RandomWorldPick.Choose(_search.Results, _lastOwner, _random);
            if (chosen == null)
            {
                _log.Info("Invasion al azar: busqueda " + _rounds + " sin mundo compatible ("
                    + _search.Results.Count + " en la lista). Se vuelve a buscar en "
                    + (int)RetryInterval + " s.");
                return false;
            }
            // Cleared before joining, so Tick stops whatever the join does.
            _waiting = false;
            bool same = _lastOwner != 0 && chosen.OwnerId == _lastOwner;
            _log.Info("Invasion al azar: " + chosen.Label + (same ? " (el mismo de la vez pasada: es el unico abierto)" : string.Empty)
                + ", despues de " + (int)(_clock.Now - _startedAt) + " s.");
            TravelRequestOutcome? outcome = _join.Execute(chosen);
            // The owner is remembered only when travel actually started. A failed join still ends
            // the search.
            if (outcome == TravelRequestOutcome.Started)
            {
                _lastOwner = chosen.OwnerId;
            }
            // True stops this tick; Tick sees _waiting false from then on.
            return true;
        }
    }
}
