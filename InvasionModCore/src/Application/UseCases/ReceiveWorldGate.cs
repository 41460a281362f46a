using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// El aviso del host con el tope de progresion del mundo al que se viaja.
    /// Es lo mas profundo del mod (hace el viaje posible), asi que aqui se
    /// chequea el origen antes de aceptarlo y se dice como queda el jugador en
    /// este mundo.
    /// </summary>
    public sealed class ReceiveWorldGate
    {
        private readonly VisitSession _session;
        private readonly ISessionContext _context;
        private readonly EnforceProgressionGate _enforce;
        private readonly IModLogger _log;

        public ReceiveWorldGate(
            VisitSession session,
            ISessionContext context,
            EnforceProgressionGate enforce,
            IModLogger log)
        {
            _session = session;
            _context = context;
            _enforce = enforce;
            _log = log;
        }

        /// <summary>
        /// El aviso llega a la vez a todos los peers de la topologia plana, asi
        /// que cada cliente se encuentra al host en casi todos. Gate chequea el
        /// origen ANTES de aceptar (GateAuthority), como el resto de los mensajes
        /// rpc de este mod: un peer ajeno puede mandar
        /// hasta el tope que quiera y la barrera no salta hasta el bit de host del
        /// ZDO, asi que sin esto le baja el nivel a todos en la proxima aparicion.
        /// </summary>
        public GateAuthorityVerdict Execute(int tier, HostSkills hostSkills, long sender, long serverPeer)
        {
            // The origin is checked before anything changes. Any verdict other than Accepted,
            // including LocalIsHost, leaves the session and the inventory untouched.
            var verdict = GateAuthority.Decide(_context.IsHost, sender, serverPeer);
            if (verdict != GateAuthorityVerdict.Accepted)
            {
                _log.Warning(GateAuthority.DescribeRejection(verdict, sender, serverPeer));
                return verdict;
            }

            // The tier is clamped before it reaches the session, so an out-of-range value from the
            // network never becomes the stored tier.
            var clamped = TierScale.Clamp(tier);
            _session.EnterForeignWorld(clamped, hostSkills);
            _log.Info($"Tope de progresion recibido: {TierScale.Name(clamped)} ({clamped}), habilidades hasta las del host +{_session.HostSkills.Margin}.");

            // The session already holds the new tier. A failure while applying it to the inventory
            // is only logged, and the method still reports Accepted.
            try
            {
                // La aparicion tambien puede llegar antes que el aviso (cache de
                // juego tibio): en ese caso el filtro corrio en vacio buscando a
                // un Invader que todavia no estaba y no hay nadie mas que relance
                // el filtro, asi que se vuelve a correr aqui ya con el tope puesto.
                _enforce.Apply();
            }
            catch (System.Exception e)
            {
                _log.Error($"Tope de progresion recibido ({clamped}) pero NO se pudo aplicar al inventario: {e}");
            }

            return GateAuthorityVerdict.Accepted;
        }
    }
}
