using System;
using System.Collections.Generic;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Spawn;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Donde aparece el invasor: no sirve que el juego lo
    /// ponga lejos o en el agua (los clientes no tienen ObZone y la simulacion
    /// se apaga), pero tampoco se le puede decir al juego el lugar exacto
    /// porque en una isla es una cueva. El host manda su posicion, el juego la
    /// empuja un poco hacia adentro sola (BiomeArea::GetMedianCenter, el mismo
    /// centro que usa torch y raft), y si ahi no es transitable se prueban
    /// lugares vecinos.
    ///
    /// Presionar Invade ya corrio el sorteo del tiro, o sea que LoadTargetWorld
    /// encadeno el viaje directo. Por eso aqui se espera el aviso del host antes
    /// de mandar a nadie: se skipea solo cuando monto la invasion este mismo,
    /// que es el unico que trae su posicion y su angulo guardados.
    /// </summary>
    public sealed class PlaceInvaderSpawn
    {
        /// <summary>Cuanto espera el viajero por el aviso. Mas alla se sigue sin el: el peor caso es donde lo pone el juego.</summary>
        public const float AnchorWait = 6f;

        /// <summary>
        /// Lugares que se prueban si el del host no es caminable. Antes eran cuatro
        /// rumbos a siete radios (28): alcanzaban aunque el primero fallara, pero a 21
        /// km del host, que en un mapa de ese tamano cae en otro bioma, el agua o ya
        /// fuera del mapa. Ahora este es el techo y las reglas de abajo lo recortan a
        /// lo que de verdad vale.
        /// </summary>
        public const int MaxCandidates = 8;

        private readonly ISessionContext _session;
        private readonly INetworkGateway _network;
        private readonly ILocalPosition _position;
        private readonly ITerrainProbe _plannedTerrain;
        private readonly ITerrainProbe _loadedTerrain;
        private readonly IModLogger _log;
        private readonly IClock _clock;
        private readonly Func<bool> _arrivingAsInvader;

        private int _index;
        private SpawnPoint _host;
        private bool _anchorReceived;
        private bool _done;
        private float? _waitStartedAt;
        /// <summary>
        /// Starts empty, so HasTarget is false until an anchor has been accepted and candidates
        /// built.
        /// </summary>
        private List<SpawnPoint> _candidates = new List<SpawnPoint>();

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

        /// <summary>True mientras queda un lugar por probar.</summary>
        public bool HasTarget => !_done && _index < _candidates.Count;

        /// <summary>El lugar que toca probar ahora.</summary>
        public SpawnPoint Target => _candidates[_index];

        /// <summary>Host: manda su posicion a quien acaba de aceptar. Si no la sabe, no aparece nadie.</summary>
        public bool SendAnchor(long peer)
        {
            // Only the host sends an anchor. False means the invader will be placed wherever the
            // game puts them.
            if (!_session.IsHost)
            {
                return false;
            }

            if (!_position.TryGet(out var here))
            {
                _log.Warning("Aparicion del invasor: el host no sabe donde esta, el invasor aparece donde diga el juego.");
                return false;
            }

            _network.SendSpawnAnchor(peer, here);
            return true;
        }

        /// <summary>
        /// Cliente: recibe la posicion y arma la lista de lugares a probar. Solo
        /// el host del mundo de destino manda, igual que con el sorteo.
        ///
        /// Si resulta que el invasor no llego por el panel, esto no hace nada:
        /// ShouldWaitForAnchor lo retira de la cola y la invasion de amigos entra
        /// donde el juego haya puesto su portal.
        /// </summary>
        public GateAuthorityVerdict ReceiveAnchor(
            long sender,
            long serverPeer,
            SpawnPoint host,
            float startAngle)
        {
            // The sender is checked before any state changes. Only NotFromServer is logged; other
            // rejections return quietly.
            var verdict = GateAuthority.Decide(_session.IsHost, sender, serverPeer);
            if (verdict != GateAuthorityVerdict.Accepted)
            {
                if (verdict == GateAuthorityVerdict.NotFromServer)
                {
                    _log.Warning($"Posicion del host ignorada: vino del peer {sender} y el host es {serverPeer}.");
                }

                return verdict;
            }

            // Once done, whether by timeout, no candidates, success or exhaustion, later or
            // repeated anchors are ignored until Reset.
            if (_done)
            {
                // El tiempo de espera ya se acabo y el jugador ya esta en el mapa.
                // Un aviso que llega despues no lo puede mover.
                return verdict;
            }

            // A traveller who did not arrive through the panel is marked done. ShouldWaitForAnchor
            // then stops waiting and later anchors do nothing.
            if (!_arrivingAsInvader())
            {
                // El invasor donde esta es la cola del juego: sus dos puntos de
                // entrada son reales, uno viene por tierra y otro bajando del cielo. Mandarlo a
                // un triangulo flojo cerca del host lo tiraba al agua y lo dejaba
                // pegado al mar.
                _done = true;
                _log.Info("Aparicion: no se llego por el panel de busqueda (amigo del host), aparece donde diga el juego.");
                return verdict;
            }

            // Marking the anchor received ends the wait in ShouldWaitForAnchor, even if no
            // candidate turns out to be usable.
            _anchorReceived = true;
            _host = host;
            _index = 0;
            // El rumbo lo manda el host: el juego calcula el triangulo con la hora
            // sincronizada de la red (EnemyEvent.cs), y con la hora local cada uno se
            // iba por su lado.
            _candidates = SpawnSiteRules.Candidates(_plannedTerrain, host.X, host.Z, startAngle, MaxCandidates);
            // An empty list ends placement at once. The distance in the message is the
            // MaxDistance that Candidates searches within.
            if (_candidates.Count == 0)
            {
                _done = true;
                _log.Warning($"Aparicion del invasor: no hay tierra a menos de {SpawnSiteRules.MaxDistance:0} m del host {host}, aparece donde diga el juego.");
            }
            else
            {
                _log.Info($"Aparicion del invasor: {_candidates.Count} lugar(es) posibles cerca del host {host}.");
            }

            return verdict;
        }

        /// <summary>
        /// True mientras hay que esperar el aviso antes de mandar al jugador a
        /// entrar al mundo: la invasion que se acaba de montar, cuando este soy
        /// yo, y solo mientras no vino la posicion.
        /// </summary>
        public bool ShouldWaitForAnchor()
        {
            // Never waits on the host, after an anchor arrived, or once placement is done.
            if (_done || _anchorReceived || _session.IsHost)
            {
                return false;
            }

            if (!_arrivingAsInvader())
            {
                _done = true;
                return false;
            }

            var now = _clock.Now;
            // The timer starts on the first call that actually waits. For example, a first call at
            // Now 10 keeps returning true until Now reaches 16.
            if (_waitStartedAt == null)
            {
                _waitStartedAt = now;
            }

            // At 5.9 seconds elapsed this still waits; at 6.0 it gives up.
            if (now - _waitStartedAt.Value < AnchorWait)
            {
                return true;
            }

            // Timing out marks done, so an anchor that arrives afterwards cannot move the player.
            _done = true;
            _log.Info("Aparicion del invasor: no llego la posicion del host, aparece donde diga el juego.");
            return false;
        }

        /// <summary>
        /// Cuando estamos en el mundo de destino, mira si el lugar que toca
        /// probar es caminable y, si lo es, devuelve el punto completo con la
        /// altura del terreno real. Si no lo es, pasa al siguiente y lo pide
        /// afuera, que es el que mueve al jugador.
        /// </summary>
        public bool TryConfirmTarget(out SpawnPoint spawn)
        {
            spawn = default(SpawnPoint);
            if (!HasTarget)
            {
                return false;
            }

            // Candidates were chosen on the planned terrain. The loaded terrain decides here
            // whether the spot is walkable, and it also supplies the spawn height.
            var point = Target;
            if (SpawnSiteRules.IsWalkable(_loadedTerrain, point.X, point.Z, out var height))
            {
                spawn = new SpawnPoint(point.X, height, point.Z);
                return true;
            }

            // Each call tests one candidate. A failure advances and returns false, so the caller
            // tries the next one on a later call; with 8 candidates, at most 8 calls end
            // placement.
            _index++;
            if (_index < _candidates.Count)
            {
                _log.Info($"Aparicion del invasor: {point} no sirve en el terreno real, se prueba otro.");
            }
            else
            {
                _done = true;
                _log.Warning("Aparicion del invasor: ningun lugar cerca del host sirvio, aparece donde diga el juego.");
            }

            return false;
        }

        /// <summary>Aparecio. Se loguea cuanto se desvio del host, para estimar la dificultad en este mundo.</summary>
        public void Complete(SpawnPoint spawn)
        {
            // Done is set first, so no further target is offered. The distance is horizontal only:
            // a spawn 30 m east and 40 m north of the host logs 50 m.
            _done = true;
            double dx = spawn.X - _host.X;
            double dz = spawn.Z - _host.Z;
            _log.Info($"Aparicion del invasor: {spawn}, a {Math.Sqrt(dx * dx + dz * dz):0} m del host.");
        }

        /// <summary>La invasion termino (PlayerInfoKeyVisit lo remueve); la siguiente arranca de cero.</summary>
        public void Reset()
        {
            // Returns every field to its constructed state so the next invasion waits and builds
            // candidates again. _host is kept but is overwritten before use by the next accepted
            // anchor.
            _candidates = new List<SpawnPoint>();
            _index = 0;
            _anchorReceived = false;
            _done = false;
            _waitStartedAt = null;
        }
    }
}
