/*
 * Exposes Unity's game time and frame count through IClock, so core code can read them without
 * referencing Unity itself.
 */
using InvasionMod.Core.Application.Ports;
using UnityEngine;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>Reloj real de Unity-Valheim detrás del puerto.</summary>
    internal sealed class GameClock : IClock
    {
        public float Now
        {
            get
            {
                return Time.time;
            }
        }

        public long Frame
        {
            get
            {
                return Time.frameCount;
            }
        }
    }
}
