/*
 * Wraps the local player's PVP flag and ZNet's public reference position setting. Reads return
 * false, and writes do nothing, when the player or the ZNet instance is missing, so PVP reads as
 * off while no player exists.
 */
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>El PVP del jugador local y si su posicion se ve en el mapa.</summary>
    internal sealed class ValheimPlayerGateway : IPlayerGateway
    {
        public bool HasLocalPlayer => Player.m_localPlayer != null;

        public bool IsPvpEnabled
        {
            get
            {
                var player = Player.m_localPlayer;
                return player != null && player.IsPVPEnabled();
            }
        }

        public void SetPvp(bool enabled)
        {
            var player = Player.m_localPlayer;
            if (player != null) player.SetPVP(enabled);
        }

        public bool IsPositionPublic
        {
            // The public position setting belongs to ZNet rather than to the player, so it can be
            // read and set without a local player.
            get { return ZNet.instance != null && ZNet.instance.IsReferencePositionPublic(); }
        }

        public void SetPositionPublic(bool enabled)
        {
            var znet = ZNet.instance;
            if (znet != null) znet.SetPublicReferencePosition(enabled);
        }
    }
}
