using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Spawn;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Dónde aparece el invasor: cerca del host del mundo que está invadiendo.
    ///
    /// El host manda dónde está parado (SendAnchor). El invasor arma, alrededor
    /// de ese punto, los lugares posibles contra el terreno planeado, y después
    /// los confirma uno por uno contra el terreno cargado.
    ///
    /// Solo cuando llega como invasor. Si la posición del host no llega a
    /// tiempo o ningún lugar sirve, aparece donde diga el juego.
    /// </summary>
    public sealed class PlaceInvaderSpawn
    {
        /// <summary>
        /// Cuánto se espera a la posición del host antes de ceder, contado
        /// desde la primera vez que se pregunta.
        /// </summary>
        public const float AnchorWait = 6f;

        /// <summary>Puntos que se prueban antes de ceder.</summary>
        public const int MaxCandidates = 8;

        private readonly ISessionContext _session;
        private readonly INetworkGateway _network;
        private readonly ILocalPosition _position;

        /// <summary>
        /// Terreno planeado: para elegir los lugares posibles alrededor del
        /// host.
        /// </summary>
        private readonly ITerrainProbe _plannedTerrain;

        /// <summary>
        /// Terreno cargado: para confirmar el lugar elegido.
        /// </summary>
        private readonly ITerrainProbe _loadedTerrain;

        private readonly IModLogger _log;
        private readonly IClock _clock;
        private readonly Func<bool> _arrivingAsInvader;

        /// <summary>
        /// This is an index into _candidates. Every point below it was already rejected against the
        /// loaded terrain.
        /// </summary>
        private int _index;
        private SpawnPoint _host;
        private bool _anchorReceived;
        private bool _done;
        private float? _waitStartedAt;
        private System.Collections.Generic.List<SpawnPoint> _candidates = new System.Collections.Generic.List<SpawnPoint>();

        public PlaceInvaderSpawn(
            ISessionContext session,
            INetworkGateway network,
            ILocalPosition position,
            ITerrainProbe plannedTerrain,
            ITerrainProbe loadedTerrain,
            IModLogger log,
            IClock clock,
            Func<bool> arrivingAsInvader)
        {
            _arrivingAsInvader = arrivingAsInvader ?? throw new ArgumentNullException(nameof(arrivingAsInvader));
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _network = network ?? throw new ArgumentNullException(nameof(network));
            _position = position ?? throw new ArgumentNullException(nameof(position));
            _plannedTerrain = plannedTerrain ?? throw new ArgumentNullException(nameof(plannedTerrain));
            _loadedTerrain = loadedTerrain ?? throw new ArgumentNullException(nameof(loadedTerrain));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        /// <summary>Si queda al menos un punto por confirmar.</summary>
        public bool HasTarget => !_done && _index < _candidates.Count;

        /// <summary>El punto a confirmar contra el terreno real.</summary>
        public SpawnPoint Target => _candidates[_index];

        /// <summary>
        /// Del host: le manda al invasor dónde está parado.
        /// </summary>
        public bool SendAnchor(long peer)
        {
            if (!_session.IsHost) return false;

            SpawnPoint point;
            if (!_position.TryGet(out point))
            {
                _log.Warning("Aparicion del invasor: el host no sabe donde esta, "
                    + "el invasor aparece donde diga el juego.");
                return false;
            }

            _network.SendSpawnAnchor(peer, point);
            return true;
        }

        /// <summary>
        /// Del invasor: la posición del host, y desde qué ángulo y a qué
        /// distancia buscarle sitio.
        /// </summary>
        public GateAuthorityVerdict ReceiveAnchor(
            long sender,
            long serverPeer,
            SpawnPoint host,
            float startAngle,
            float distance)
        {
            var verdict = GateAuthority.Decide(_session.IsHost, sender, serverPeer);
            if (verdict != GateAuthorityVerdict.Accepted)
            {
                if (verdict == GateAuthorityVerdict.NotFromServer)
                    _log.Warning("Posicion del host ignorada: vino del peer " + sender
                        + " y el host es " + serverPeer + ".");
                return verdict;
            }

            // Once _done is set, later anchors are ignored until Reset.
            if (_done) return verdict;

            // A player who did not arrive as an invader is marked done. No spawn correction
            // happens for them.
            if (!_arrivingAsInvader())
            {
                _done = true;
                _log.Info("Aparicion: no se llego por el panel de busqueda "
                    + "(amigo del host), aparece donde diga el juego.");
                return verdict;
            }

            _anchorReceived = true;
            _host = host;
            // Each accepted anchor rebuilds the list and starts again from the first point.
            _index = 0;
            _candidates = SpawnSiteRules.Candidates(
                _plannedTerrain, host.X, host.Z, startAngle, MaxCandidates, distance);

            if (_candidates.Count == 0)
            {
                _done = true;
                _log.Warning("Aparicion del invasor: no hay tierra a menos de "
                    + 3000f.ToString("0") + " m del host "
                    + host + ", aparece donde diga el juego.");
            }
            else
            {
                _log.Info("Aparicion del invasor: " + _candidates.Count
                    + " lugar(es) posibles cerca del host " + host + ".");
            }
            return verdict;
        }

        /// <summary>
        /// True mientras todavía se espera la posición del host y el plazo no
        /// se cumplió. Si no se llegó como invasor no hay nada que esperar.
        /// </summary>
        public bool ShouldWaitForAnchor()
        {
            // The host never waits, because it is the side that sends the anchor.
            if (_done || _anchorReceived || _session.IsHost) return false;

            if (!_arrivingAsInvader())
            {
                _done = true;
                return false;
            }

            var now = _clock.Now;
            // The wait starts on the first call, not at construction. For example, if the first
            // call is at 10.0 s, it returns true until 16.0 s.
            if (_waitStartedAt == null) _waitStartedAt = now;
            if (now - _waitStartedAt.Value < AnchorWait) return true;

            _done = true;
            _log.Info("Aparicion del invasor: no llego la posicion del host, "
                + "aparece donde diga el juego.");
            return false;
        }

        /// <summary>
        /// Comprueba el punto contra el terreno cargado ahora. Si no sirve se
        /// descarta y la próxima vez se prueba el siguiente; sin más puntos se
        /// cede al juego.
        /// </summary>
        public bool TryConfirmTarget(out SpawnPoint spawn)
        {
            spawn = default(SpawnPoint);
            if (!HasTarget) return false;

            var point = Target;
            float ground;

            if (SpawnSiteRules.IsWalkable(_loadedTerrain, point.X, point.Z, out ground))
            {
                // The height comes from the loaded terrain, not from the candidate or the host's
                // Y.
                spawn = new SpawnPoint(point.X, ground, point.Z);
                return true;
            }

            // A rejected point is never retried. At most MaxCandidates (8) points are tried before
            // falling back to the game.
            _index++;
            if (_index < _candidates.Count)
                _log.Info("Aparicion del invasor: " + point + " no sirve en el terreno real, se prueba otro.");
            else
            {
                _done = true;
                _log.Warning("Aparicion del invasor: ningun lugar cerca del host sirvio, "
                    + "aparece donde diga el juego.");
            }
            return false;
        }

        /// <summary>El juego aceptó la posición: en adelante se calla.</summary>
        public void Complete(SpawnPoint spawn)
        {
            _done = true;

            // The distance is horizontal only. For example, dx 3 and dz 4 give 5 m. Without an
            // anchor, _host is the default point.
            double dx = spawn.X - _host.X;
            double dz = spawn.Z - _host.Z;
            _log.Info("Aparicion del invasor: " + spawn + ", a "
                + Math.Sqrt(dx * dx + dz * dz).ToString("0") + " m del host.");
        }

        /// <summary>Por si el juego deshace la aparición: se vuelve a corregir.</summary>
        public void Reset()
        {
            // Reset does not touch _host. It is overwritten by the next accepted anchor.
            _candidates = new System.Collections.Generic.List<SpawnPoint>();
            _index = 0;
            _anchorReceived = false;
            _done = false;
            _waitStartedAt = null;
        }
    }
}
