/*
 * Each read returns false when the local player or ZNet is missing, and each write does nothing in
 * that case, so callers need no null checks of their own.
 */
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>
    /// The local player's PvP flag and the public reference position, read
    /// and written directly through the game's own calls.
    /// </summary>
    internal sealed class ValheimPlayerGateway : IPlayerGateway
    {
        public bool HasLocalPlayer
        {
            get { return Player.m_localPlayer != null; }
        }

        public bool IsPvpEnabled
        {
            get
            {
                Player player = Player.m_localPlayer;
                return player != null && player.IsPVPEnabled();
            }
        }

        public void SetPvp(bool enabled)
        {
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                player.SetPVP(enabled);
            }
        }

        public bool IsPositionPublic
        {
            // This reads the ZNet setting, not the player's, so it works even when there is no
            // local player.
            get { return ZNet.instance != null && ZNet.instance.IsReferencePositionPublic(); }
        }

        public void SetPositionPublic(bool enabled)
        {
            if (ZNet.instance != null)
            {
                ZNet.instance.SetPublicReferencePosition(enabled);
            }
        }
    }
}
