/*
 * Makes a point light breathe: every frame its intensity follows a sine wave scaled by Strength,
 * and nothing happens while Light is unset.
 */
using UnityEngine;

namespace InvasionMod.Infrastructure.Valheim
{
    /// <summary>La "bola que respira": luz que sube y baja despacio.</summary>
    internal sealed class AuraPulse : MonoBehaviour
    {
        internal Light Light;
        internal float Strength = 1f;

        private void Update()
        {
            if (Light != null)
            {
                // Intensity swings between 0.8 and 1.8 times Strength with a period of about 2.9
                // seconds; with Strength 1.6 that is 1.28 to 2.88.
                Light.intensity = (1.3f + Mathf.Sin(Time.time * 2.2f) * 0.5f) * Strength;
            }
        }
    }
}
