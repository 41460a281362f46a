/*
 * Takes the tier the host sends and acts on it only if GateAuthority accepts the sender as the
 * server peer. On acceptance it puts the visit session into the foreign world with that tier and
 * the host's skills, turns PvP on, and then trims the inventory through EnforceProgressionGate. A
 * rejected message is logged and its verdict returned, and nothing else changes.
 */
using System;
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Net;
using InvasionMod.Core.Domain.Progression;
using InvasionMod.Core.Domain.Tiers;
using InvasionMod.Core.Domain.Visit;

namespace InvasionMod.Core.Application.UseCases
{
    /// <summary>
    /// Recibe el tope que publica el host al entrar a su mundo.
    /// </summary>
    public sealed class ReceiveWorldGate
    {
        private readonly VisitSession _session;
        private readonly ISessionContext _context;
        private readonly EnforceProgressionGate _enforce;
        private readonly IPlayerGateway _player;
        private readonly IModLogger _log;

        public ReceiveWorldGate(
            VisitSession session,
            ISessionContext context,
            EnforceProgressionGate enforce,
            IPlayerGateway player,
            IModLogger log)
        {
            _session = session;
            _context = context;
            _enforce = enforce;
            _player = player;
            _log = log;
        }

        /// <summary>
        /// Solo se acepta si viene del host: entonces se entra al mundo ajeno
        /// con ese tope, se prende el PvP y se recorta el inventario.
        /// </summary>
        public GateAuthorityVerdict Execute(int tier, HostSkills hostSkills, long sender, long serverPeer)
        {
            var verdict = GateAuthority.Decide(_context.IsHost, sender, serverPeer);
            if (verdict != GateAuthorityVerdict.Accepted)
            {
                // Any verdict other than Accepted stops here, before the session, PvP or inventory
                // is touched, and the caller gets that verdict to act on.
                _log.Warning(GateAuthority.DescribeRejection(verdict, sender, serverPeer));
                return verdict;
            }

            // The session receives the clamped value, not the raw tier from the message, and the
            // log line reports that same clamped value.
            var scale = TierScale.Clamp(tier);
            _session.EnterForeignWorld(scale, hostSkills);
            _player.SetPvp(true);
            _log.Info("Tope de progresion recibido: " + TierScale.Name(scale) + " (" + scale
                + "), habilidades hasta las del host +" + _session.HostSkills.Margin + ".");

            // A failure in the inventory trim is caught and logged, not thrown. By then the
            // session is already in the foreign world and PvP is on, and the method still returns
            // Accepted, so the result alone does not show that the trim failed.
            try
            {
                _enforce.Apply();
            }
            catch (Exception ex)
            {
                _log.Error("Tope de progresion recibido (" + scale
                    + ") pero NO se pudo aplicar al inventario: " + ex);
            }

            return GateAuthorityVerdict.Accepted;
        }
    }
}
