/*
 * Exposes Unity's elapsed game time in seconds and its rendered frame count through IClock.
 */
using InvasionMod.Core.Application.Ports;

namespace InvasionMod.Infrastructure.Valheim
{
    internal sealed class GameClock : IClock
    {
        public float Now => UnityEngine.Time.time;
        public long Frame => UnityEngine.Time.frameCount;
    }
}
