/*
 * Reports the local player's position, falls back to ZNet's reference position when there is no
 * player, and returns false only when neither is available.
 */
using InvasionMod.Core.Application.Ports;
using InvasionMod.Core.Domain.Spawn;
using UnityEngine;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>Donde estas: la posicion del jugador local o, sin jugador, la
    /// posicion de referencia de ZNet.</summary>
    internal sealed class ValheimLocalPosition : ILocalPosition
    {
        public bool TryGet(out SpawnPoint position)
        {
            Vector3 place;
            if (Player.m_localPlayer != null)
            {
                place = Player.m_localPlayer.transform.position;
            }
            else if (ZNet.instance != null)
            {
                place = ZNet.instance.GetReferencePosition();
            }
            else
            {
                // The out value must be set on every path, so a default SpawnPoint is given here;
                // callers must check the return value.
                position = default(SpawnPoint);
                return false;
            }

            position = new SpawnPoint(place.x, place.y, place.z);
            return true;
        }
    }
}
