using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Discovery;
using InvasionMod.Core.Domain.Travel;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Unirse a un mundo de la lista: arma la contraseña y pide el viaje.
    /// </summary>
    public sealed class JoinListedWorld
    {
        private readonly Func<IReadOnlyList<WorldListing>> _results;
        private readonly PasswordBroker _passwords;
        private readonly TravelToWorld _travel;
        private readonly ISearchView _view;
        private readonly IModLogger _log;

        /// <param name="results">
        /// Siempre la lista más fresca: el índice llega con el clic, que pudo
        /// haber sido una búsqueda antes.
        /// </param>
        public JoinListedWorld(
            Func<IReadOnlyList<WorldListing>> results,
            PasswordBroker passwords,
            TravelToWorld travel,
            ISearchView view,
            IModLogger log)
        {
            _results = results ?? throw new ArgumentNullException(nameof(results));
            _passwords = passwords ?? throw new ArgumentNullException(nameof(passwords));
            _travel = travel ?? throw new ArgumentNullException(nameof(travel));
            _view = view ?? throw new ArgumentNullException(nameof(view));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public TravelRequestOutcome? Execute(int index)
        {
            var results = _results();
            // The index is checked against the list fetched now. A stale index past the end is
            // logged and returns null, meaning nothing was attempted.
            if (index < 0 || index >= results.Count)
            {
                _log.Warning("Join(" + index + ") llego pero solo hay " + results.Count
                    + " mundo(s) cargados. Click sin efecto.");
                return null;
            }

            _log.Info("Join(" + index + ") -> " + results[index].Label);
            return Execute(results[index]);
        }

        public TravelRequestOutcome? Execute(WorldListing chosen)
        {
            if (chosen == null)
            {
                _log.Warning("Join sin mundo elegido. Sin efecto.");
                return null;
            }

            // Incompatible worlds are refused before a password is armed, so the broker is not
            // touched.
            if (!chosen.Compatible)
            {
                _log.Warning("No se puede unir a '" + chosen.WorldName + "': " + chosen.Reason + ".");
                _view.ShowStatus("Cannot join: " + chosen.Reason + ".");
                return null;
            }

            // An empty password is treated as null, so the broker only ever sees one form of "no
            // password".
            _passwords.Arm(string.IsNullOrEmpty(chosen.WorldPassword) ? null : chosen.WorldPassword);
            // The password is armed before the request, so it is already in place when the game
            // asks for it.
            var outcome = _travel.Request(chosen.LobbyId, chosen.OwnerId, chosen.Label, chosen.WorldName);

            // Si no hubo viaje, el juego no va a consumirla: no se deja colgada
            // para el próximo intento a mano.
            if (outcome != TravelRequestOutcome.Started) _passwords.Clear();

            return outcome;
        }
    }
}
