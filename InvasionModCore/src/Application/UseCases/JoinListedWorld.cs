using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Discovery;
using InvasionMod.Core.Domain.Travel;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// El jugador elige un mundo de los resultados del panel y viaja a el.
    /// Reusa el mecanismo nativo del juego (travel al lobby + PasswordDialog), que
    /// ya se confirmo que funciona para mundos nacidos como Invader.
    /// </summary>
    public sealed class JoinListedWorld
    {
        private readonly Func<IReadOnlyList<WorldListing>> _results;
        private readonly PasswordBroker _passwords;
        private readonly TravelToWorld _travel;
        private readonly ISearchView _view;
        private readonly IModLogger _log;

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
            // An out-of-range index is logged and ignored. Null means no join was attempted;
            // nothing is thrown.
            if (index < 0 || index >= results.Count)
            {
                _log.Warning($"Join({index}) llego pero solo hay {results.Count} mundo(s) cargados. Click sin efecto.");
                return null;
            }

            _log.Info($"Join({index}) -> {results[index].Label}");
            return Execute(results[index]);
        }

        public TravelRequestOutcome? Execute(WorldListing chosen)
        {
            if (chosen == null)
            {
                _log.Warning("Join sin mundo elegido. Sin efecto.");
                return null;
            }

            if (!chosen.Compatible)
            {
                _log.Warning($"No se puede unir a '{chosen.WorldName}': {chosen.Reason}.");
                _view.ShowStatus($"Cannot join: {chosen.Reason}.");
                return null;
            }

            // An empty password is armed as null, so the broker treats it the same as having no
            // password.
            _passwords.Arm(string.IsNullOrEmpty(chosen.WorldPassword) ? null : chosen.WorldPassword);
            var result = _travel.Request(chosen.LobbyId, chosen.OwnerId, chosen.Label, chosen.WorldName);

            // The password is armed before the travel request. On any outcome other than Started it is
            // cleared, so it does not stay armed for a later join to a different world.
            if (result != TravelRequestOutcome.Started)
            {
                _passwords.Clear();
            }

            return result;
        }
    }
}
