/*
 * Spawns short-lived visual effects in the world. Each public effect creates a root GameObject at
 * the given position, which Unity destroys after a fixed number of seconds; Flash adds a point
 * light to it, and ParticleFx.Add attaches emitters described by ParticleSpec. Pact effects pick
 * their colours from the covenant: blue for Blue, red for any other. Beacon is the exception,
 * since it spawns nothing and only returns a continuous beam spec for the caller to attach.
 * LightFade, added by Flash, lowers the light's intensity linearly to zero over its Seconds.
 */
using InvasionMod.Core.Domain.Covenants;
using UnityEngine;

namespace InvasionMod.Infrastructure.Fx
{
    /// <summary>FX de mundo.</summary>
    internal static class WorldFx
    {
        /// <summary>
        /// Red is shared by the arrival, ashes and beacon effects and by every covenant other than
        /// Blue. The pale tones only tint pact particles.
        /// </summary>
        private static readonly Color Red = new Color(1f, 0.12f, 0.08f, 1f);
        /// <summary>
        /// Used only by RewardBeam, for both its light and its beam particles.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.78f, 0.35f, 1f);
        /// <summary>
        /// Shared by GuardianBeam and by the light and particles of Blue pacts.
        /// </summary>
        private static readonly Color GuardianBlue = new Color(0.30f, 0.60f, 1f, 1f);
        private static readonly Color PaleRed = new Color(1f, 0.50f, 0.20f, 1f);
        private static readonly Color PaleBlue = new Color(0.60f, 0.85f, 1f, 1f);

        public static void Arrival(Vector3 position)
        {
            // The root lives 6 seconds, longer than the 3-second light fade. The light is a child
            // of the root, so destroying the root also removes it.
            GameObject root = Root("invasionmod_llegada", position, 6f);
            // Range 18 and intensity 5 over 3 seconds, so LightFade lowers the intensity by about
            // 1.67 per second.
            Flash(root, Red, 18f, 5f, 3f);
            // The spawn box is 10 high and centred 5 above the root, so the column starts at
            // ground level and reaches 10 units up.
            ParticleFx.Add(root, "columna", new ParticleSpec
            {
                Burst = 180, Additive = true, MinLife = 1f, MaxLife = 2.5f, MinSize = 0.2f, MaxSize = 0.7f,
                ColorA = Red, ColorB = new Color(1f, 0.4f, 0.1f, 1f),
                BoxCenter = new Vector3(0f, 5f, 0f), BoxSize = new Vector3(0.8f, 10f, 0.8f),
                MinRise = 2f, MaxRise = 7f, Spread = 0.3f, MaxParticles = 200
            });
            // A wide, flat box near the ground spreads the smoke around the arrival point.
            ParticleFx.Add(root, "humo", new ParticleSpec
            {
                Burst = 60, MinLife = 2f, MaxLife = 4f, MinSize = 1f, MaxSize = 2.5f,
                ColorA = new Color(0.05f, 0f, 0f, 0.6f), ColorB = new Color(0.2f, 0.01f, 0.01f, 0.5f),
                BoxCenter = new Vector3(0f, 0.3f, 0f), BoxSize = new Vector3(3f, 0.4f, 3f),
                MinRise = 0.1f, MaxRise = 0.5f, Spread = 0.6f, MaxParticles = 80
            });
        }

        public static void Ashes(Vector3 position)
        {
            // A smaller and shorter flash than Arrival's: range 6, intensity 2.5, lasting 1.5
            // seconds.
            GameObject root = Root("invasionmod_cenizas", position, 6f);
            Flash(root, Red, 6f, 2.5f, 1.5f);
            ParticleFx.Add(root, "cenizas", new ParticleSpec
            {
                Burst = 120, MinLife = 1.5f, MaxLife = 3.5f, MinSize = 0.05f, MaxSize = 0.18f,
                ColorA = new Color(0.08f, 0.05f, 0.05f, 0.9f), ColorB = new Color(0.25f, 0.05f, 0.03f, 0.9f),
                MinRise = 0.4f, MaxRise = 1.6f, Spread = 0.5f, MaxParticles = 140
            });
            ParticleFx.Add(root, "brasas", new ParticleSpec
            {
                Burst = 60, Additive = true, MinLife = 0.8f, MaxLife = 2f, MinSize = 0.04f, MaxSize = 0.1f,
                ColorA = Red, ColorB = new Color(1f, 0.5f, 0.1f, 1f),
                MinRise = 0.8f, MaxRise = 2.5f, Spread = 0.7f, MaxParticles = 80
            });
        }

        public static void RewardBeam(Vector3 position)
        {
            GameObject root = Root("invasionmod_premio", position, 3.5f);
            Flash(root, Gold, 12f, 3f, 2.5f);
            // At 140 per second for 1.3 seconds the beam emits about 182 particles, under its cap
            // of 200. The lives set below are shorter than Beam's default, so every particle is
            // gone by 2.9 seconds, before the root dies at 3.5 seconds.
            ParticleSpec spec = Beam(Gold, 140f, 200);
            spec.EmitSeconds = 1.3f;
            spec.MinLife = 1f;
            spec.MaxLife = 1.6f;
            ParticleFx.Add(root, "haz", spec);
        }

        public static void GuardianBeam(Vector3 position)
        {
            GameObject root = Root("invasionmod_guardian", position, 3.5f);
            Flash(root, GuardianBlue, 12f, 3f, 2.5f);
            // Same timing as RewardBeam; only the colour differs.
            ParticleSpec spec = Beam(GuardianBlue, 140f, 200);
            spec.EmitSeconds = 1.3f;
            spec.MinLife = 1f;
            spec.MaxLife = 1.6f;
            ParticleFx.Add(root, "haz", spec);
        }

        /// <summary>
        /// FX del pacto de un visitante cambiando de bando. Se reproduce en la posición del JUGADOR que
        /// cambia: jurar un pacto o dejarlo tienen efectos distintos.
        /// </summary>
        public static void PactChanged(Vector3 position, Covenant left, Covenant sworn)
        {
            // Sworn wins when both are set, so moving from one covenant to another plays only the
            // sworn effect of the new one. With both None, nothing is spawned.
            if (sworn != Covenant.None)
            {
                PactSworn(position, sworn);
            }
            else if (left != Covenant.None)
            {
                PactRenounced(position, left);
            }
        }

        public static void PactSworn(Vector3 position, Covenant covenant)
        {
            // The light uses the strong colour. The emitters mix it with the pale one, and the
            // spiral starts from the pale colour.
            Color color = PactColor(covenant);
            Color pale = PalePactColor(covenant);
            GameObject root = Root("invasionmod_pacto_jurado", position, 4f);
            Flash(root, color, 10f, 3f, 2.5f);

            // Un ARO que se eleva y se apaga (Shrink).
            ParticleFx.Add(root, "circulo", new ParticleSpec
            {
                Rate = 120f, EmitSeconds = 1.6f, Additive = true, Shrink = true,
                RingRadius = 1.6f, Orbit = 2.5f,
                MinLife = 0.8f, MaxLife = 1.3f, MinSize = 0.15f, MaxSize = 0.3f,
                ColorA = color, ColorB = pale,
                MinRise = 0.1f, MaxRise = 0.4f, Spread = 0.02f, MaxParticles = 220
            });
            // La voluta ascendente, que da verticalidad para que se lea lejos.
            ParticleFx.Add(root, "espiral", new ParticleSpec
            {
                Rate = 60f, EmitSeconds = 1.6f, Additive = true, Shrink = true,
                RingRadius = 0.7f, Orbit = -3.5f,
                MinLife = 1.2f, MaxLife = 1.8f, MinSize = 0.1f, MaxSize = 0.2f,
                ColorA = pale, ColorB = color,
                MinRise = 1.4f, MaxRise = 2.2f, Spread = 0.02f, MaxParticles = 120
            });
            // A one-time burst of sparks on top of the two timed emitters, which run for 1.6
            // seconds.
            ParticleFx.Add(root, "chispas", new ParticleSpec
            {
                Burst = 70, Additive = true, MinLife = 1f, MaxLife = 2f, MinSize = 0.04f, MaxSize = 0.1f,
                ColorA = color, ColorB = pale,
                MinRise = 1f, MaxRise = 3f, Spread = 0.9f, MaxParticles = 90
            });
        }

        /// <summary>
        /// El efecto de dejar un pacto es de ceniza y se queda más tiempo que el de jurarlo.
        /// </summary>
        public static void PactRenounced(Vector3 position, Covenant left)
        {
            // Colours come from the covenant being left.
            Color color = PactColor(left);
            GameObject root = Root("invasionmod_pacto_dejado", position, 4.5f);
            // A weaker light than swearing: intensity 1.5 over 1 second.
            Flash(root, color, 6f, 1.5f, 1f);

            ParticleFx.Add(root, "se_va", new ParticleSpec
            {
                Burst = 90, Additive = true, Shrink = true, MinLife = 1f, MaxLife = 2f,
                MinSize = 0.06f, MaxSize = 0.16f,
                ColorA = color, ColorB = PalePactColor(left),
                MinRise = 0.6f, MaxRise = 2f, Spread = 1.4f, MaxParticles = 110
            });
            // The only spec here with a negative rise range, from -0.9 to -0.3, emitted from a box
            // centred 1.6 above the player.
            ParticleFx.Add(root, "ceniza", new ParticleSpec
            {
                Burst = 110, MinLife = 1.5f, MaxLife = 3f, MinSize = 0.05f, MaxSize = 0.14f,
                ColorA = new Color(0.16f, 0.16f, 0.17f, 0.9f), ColorB = new Color(0.35f, 0.35f, 0.36f, 0.8f),
                BoxCenter = new Vector3(0f, 1.6f, 0f), BoxSize = new Vector3(1f, 1f, 1f),
                MinRise = -0.9f, MaxRise = -0.3f, Spread = 0.35f, MaxParticles = 130
            });
            ParticleFx.Add(root, "humo", new ParticleSpec
            {
                Burst = 30, MinLife = 2f, MaxLife = 3.5f, MinSize = 0.8f, MaxSize = 1.6f,
                ColorA = new Color(0.06f, 0.06f, 0.07f, 0.5f), ColorB = new Color(0.18f, 0.18f, 0.2f, 0.4f),
                BoxCenter = new Vector3(0f, 0.3f, 0f), BoxSize = new Vector3(2.5f, 0.4f, 2.5f),
                MinRise = 0.1f, MaxRise = 0.4f, Spread = 0.5f, MaxParticles = 40
            });
        }

        private static Color PactColor(Covenant covenant)
        {
            // Any covenant that is not Blue, None included, gets the red palette.
            return covenant == Covenant.Blue ? GuardianBlue : Red;
        }

        private static Color PalePactColor(Covenant covenant)
        {
            // Same split as PactColor: PaleBlue for Blue, PaleRed for every other covenant.
            return covenant == Covenant.Blue ? PaleBlue : PaleRed;
        }

        /// <summary>Columna continua roja, visible de lejos.</summary>
        public static ParticleSpec Beacon()
        {
            // Unlike the other effects, this creates no object and no light. The caller must
            // attach the returned spec, which emits 30 per second with at most 120 particles.
            return Beam(Red, 30f, 120);
        }

        /// <summary>
        /// The spawn box is 40 high and centred 20 up, so every beam rises from the position to 40
        /// units above it. Callers change life and emission time on the returned spec.
        /// </summary>
        private static ParticleSpec Beam(Color color, float rate, int max)
        {
            return new ParticleSpec
            {
                Rate = rate, Additive = true, MinLife = 1.5f, MaxLife = 2.5f, MinSize = 0.25f, MaxSize = 0.6f,
                ColorA = color, ColorB = color,
                BoxCenter = new Vector3(0f, 20f, 0f), BoxSize = new Vector3(0.3f, 40f, 0.3f),
                MinRise = 1f, MaxRise = 3f, Spread = 0.05f, MaxParticles = max
            };
        }

        private static GameObject Root(string name, Vector3 position, float seconds)
        {
            var go = new GameObject(name) { transform = { position = position } };
            // Destroy with a delay schedules removal after the given seconds, and every child,
            // including the flash light, goes with it.
            Object.Destroy(go, seconds);
            return go;
        }

        private static void Flash(GameObject root, Color color, float range, float intensity, float seconds)
        {
            // The light sits on its own child object 2 units above the root, with shadows off.
            var lightGo = new GameObject("luz");
            lightGo.transform.SetParent(root.transform, false);
            lightGo.transform.localPosition = new Vector3(0f, 2f, 0f);
            Light light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            // Seconds is set right after AddComponent, before LightFade.Start runs, so the fade
            // uses this duration from its first frame.
            lightGo.AddComponent<LightFade>().Seconds = seconds;
        }
    }

    /// <summary>Apaga la luz de un FX de mundo a lo largo de su vida.</summary>
    internal sealed class LightFade : MonoBehaviour
    {
        private Light _light;
        /// <summary>
        /// The intensity read at Start, used as the reference for a constant fade rate.
        /// </summary>
        private float _startIntensity;

        /// <summary>
        /// Fade duration in seconds; Flash overwrites the default of 1.
        /// </summary>
        internal float Seconds = 1f;

        private void Start()
        {
            // Start runs before the first Update and after Flash has set the intensity, so
            // _startIntensity holds the full flash strength.
            _light = GetComponent<Light>();
            _startIntensity = _light.intensity;
        }

        private void Update()
        {
            // MoveTowards lowers the intensity by a fixed amount per second and stops at 0.
            // Starting from 5 over 3 seconds, that is about 1.67 per second, reaching zero after 3
            // seconds whatever the frame rate.
            _light.intensity = Mathf.MoveTowards(_light.intensity, 0f, (_startIntensity / Seconds) * Time.deltaTime);
        }
    }
}
