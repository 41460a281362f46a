using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Spawn;
using UnityEngine;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>
    /// The local player's position, falling back to Valheim's reference
    /// position when there is no local player.
    /// </summary>
    internal sealed class ValheimLocalPosition : ILocalPosition
    {
        /// <summary>
        /// Returns false only when there is neither a local player nor a network instance.
        /// </summary>
        public bool TryGet(out SpawnPoint position)
        {
            Vector3 point;
            if (Player.m_localPlayer != null)
            {
                // A player's own position wins over the reference position whenever both exist.
                point = Player.m_localPlayer.transform.position;
            }
            else if (ZNet.instance != null)
            {
                point = ZNet.instance.GetReferencePosition();
            }
            else
            {
                position = default;
                return false;
            }

            position = new SpawnPoint(point.x, point.y, point.z);
            return true;
        }
    }
}
