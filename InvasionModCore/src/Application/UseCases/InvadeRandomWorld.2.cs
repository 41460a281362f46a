using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Discovery;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Espera hasta que aparezca un mundo abierto con invasiones y viaja a él.
    /// Busca de nuevo cada RetryInterval si el que apareció no sirve, y avisa
    /// en pantalla hasta salir. Un timeout por intento evita que una respuesta
    /// que nunca llega deje el botón colgado para siempre.
    /// </summary>
    public sealed class InvadeRandomWorld
    {
        /// <summary>Si la respuesta de Steam nunca llega, no se queda colgado.</summary>
        public const float SearchTimeout = 30f;

        /// <summary>
        /// Cada cuánto se vuelve a buscar cuando el mundo que apareció no
        /// servía. Buscar en cuanto llega un resultado sería pegarle a Steam
        /// sin parar: cada búsqueda baja la lista entera.
        /// </summary>
        public const float RetryInterval = 15f;

        private readonly SearchOpenWorlds _search;
        private readonly JoinListedWorld _join;
        private readonly ISearchView _view;
        private readonly Func<double> _random;
        private readonly IModLogger _log;
        private readonly IClock _clock;
        private readonly Func<string> _blockReason;

        /// <summary>
        /// _waiting covers the whole request; _searching is true only while a Steam query is
        /// outstanding. Between rounds _waiting stays true and _searching is false.
        /// </summary>
        private bool _waiting;
        private bool _searching;
        private float _startedAt;
        private float _searchStartedAt;
        private float _nextSearchAt;
        private int _rounds;
        private ulong _lastOwner;

        public InvadeRandomWorld(
            SearchOpenWorlds search,
            JoinListedWorld join,
            ISearchView view,
            Func<double> random,
            IModLogger log,
            IClock clock,
            Func<string> blockReason)
        {
            _search = search ?? throw new ArgumentNullException(nameof(search));
            _join = join ?? throw new ArgumentNullException(nameof(join));
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _random = random ?? throw new ArgumentNullException(nameof(random));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _blockReason = blockReason ?? throw new ArgumentNullException(nameof(blockReason));
        }

        public bool Waiting => _waiting;

        /// <summary>Dueño del ultimo mundo al que se viajo, 0 si todavia no.
        /// Se cuenta solo desde que existe este objeto: no se guarda entre
        /// reinicios del juego.</summary>
        public ulong LastOwner => _lastOwner;

        /// <summary>
        /// El cartel mientras se busca: puntos que cambian y el tiempo
        /// transcurrido, para que el botón no parezca apagado.
        /// </summary>
        public static string SearchingStatus(float elapsed)
        {
            // Negative elapsed time is clamped to 0. For example, 125 s gives 125 % 3 = 2, so
            // three dots, and the clock reads "2:05".
            var seconds = (int)(elapsed < 0f ? 0f : elapsed);
            var dots = new string('.', 1 + seconds % 3);
            var clock = (seconds / 60) + ":" + (seconds % 60).ToString("00");
            return "Attempting to invade" + dots + "\n" + clock;
        }

        /// <summary>Lo que el cartel diría ahora, o null si no se está buscando.</summary>
        public string StatusText => _waiting
            ? SearchingStatus(_clock.Now - _startedAt)
            : null;

        public void Execute()
        {
            // A second press while waiting cancels instead of restarting. The null reason clears
            // the status text.
            if (_waiting) { Cancel(null); return; }

            var blocked = _blockReason();
            if (blocked != null)
            {
                _view.ShowStatus(blocked);
                return;
            }

            // The round count and start time are reset, so the log and the elapsed clock describe
            // only this request.
            _waiting = true;
            _rounds = 0;
            _startedAt = _clock.Now;
            _log.Info("Invasion al azar: buscando mundos.");

            // Apenas se pulsa se busca: ningún intento depende de que ya haya
            // algo listado.
            StartSearch();
            ShowSearching();
        }

        /// <summary>
        /// reason, si se pasa, queda en pantalla: es para saber por qué se
        /// cancela cuando no fue el botón y el cartel tiene que decirlo.
        /// </summary>
        public void Cancel(string reason = null)
        {
            if (!_waiting) return;

            _log.Info("Invasion al azar: se dejo de buscar despues de "
                + (int)(_clock.Now - _startedAt) + " s y " + _rounds + " busqueda(s)"
                + (reason == null ? "." : ": " + reason));
            Reset();
            _view.ShowStatus(reason);
        }

        public void Reset()
        {
            _waiting = false;
            _searching = false;
        }

        /// <summary>Llamar cada frame mientras está esperando.</summary>
        public void Tick()
        {
            if (!_waiting) return;

            var now = _clock.Now;

            if (_searching)
            {
                if (_search.Finished)
                {
                    // This is cleared before TryTravel. If the pick fails, no query is pending
                    // until _nextSearchAt is reached.
                    _searching = false;

                    if (TryTravel()) return;

                    // El que apareció no servía, pero NO se busca de inmediato
                    // otra vez: eso le pega a Steam sin dejar respirar.
                    _nextSearchAt = now + RetryInterval;
                }
                else if (now - _searchStartedAt > SearchTimeout)
                {
                    _log.Warning("Invasion al azar: Steam no termino la busqueda en "
                        + (int)SearchTimeout + " s, se reintenta.");
                    // A timed-out search is restarted in place. _rounds keeps counting, so the
                    // cancel log shows every attempt, including retries.
                    StartSearch();
                }
            }
            else if (now >= _nextSearchAt)
            {
                StartSearch();
            }

            // This runs every tick so the dots and the clock keep moving. It is skipped only on
            // the tick that travels.
            ShowSearching();
        }

        private void StartSearch()
        {
            _searching = true;
            _rounds++;
            _searchStartedAt = _clock.Now;
            _search.Search();
        }

        private void ShowSearching() => _view.ShowStatus(StatusText);

        /// <summary>True si ya se viajó y la espera termina acá.</summary>
        private bool TryTravel()
        {
            // _lastOwner is passed so the pick can avoid the previous world. The log below shows
            // it can still come back when it is the only one open.
            var chosen = RandomWorldPick.Choose(_search.Results, _lastOwner, _random);

            if (chosen == null)
            {
                _log.Info("Invasion al azar: busqueda " + _rounds + " sin mundo compatible ("
                    + _search.Results.Count + " en la lista). Se vuelve a buscar en "
                    + (int)RetryInterval + " s.");
                return false;
            }

            // The wait ends before the join is requested. A join that is refused still ends it,
            // and the player has to press again.
            _waiting = false;

            // El mundo se identifica por su dueño.
            var repeated = _lastOwner != 0 && chosen.OwnerId == _lastOwner;
            _log.Info("Invasion al azar: " + chosen.Label
                + (repeated ? " (el mismo de la vez pasada: es el unico abierto)" : string.Empty)
                + ", despues de " + (int)(_clock.Now - _startedAt) + " s.");

            var outcome = _join.Execute(chosen);
            // Only a started travel updates _lastOwner. A refused or null outcome keeps the
            // previous owner.
            if (outcome == TravelRequestOutcome.Started) _lastOwner = chosen.OwnerId;
            return true;
        }
    }
}
