/*
 * Builds Unity particle systems from ParticleSpec descriptions, each as a child of a given parent
 * that starts playing at once. Materials are made on first use and shared by all systems. There is
 * a blended one on the Sprites/Default shader and an additive one found by scanning the loaded
 * shaders, and both use one generated soft-dot texture. When no material can be made for the
 * request, Add returns null and the caller gets no effect.
 */
using InvasionMod.Composition;
using UnityEngine;
using UnityEngine.Rendering;

namespace InvasionMod.Infrastructure.Fx
{
    // One effect, described rather than rebuilt each time.
    internal sealed class ParticleSpec
    {
        public float Rate;
        /// <summary>
        /// Any positive count turns looping off and emits that many particles at once when the
        /// system plays.
        /// </summary>
        public short Burst;
        public bool Additive;
        /// <summary>
        /// Each Min/Max pair is a range that every new particle draws its value from.
        /// </summary>
        public float MinLife;
        public float MaxLife;
        public float MinSize;
        public float MaxSize;
        public Color ColorA;
        public Color ColorB;
        public float RingRadius;        // <= 0 for a box source
        public Vector3 BoxCenter = new Vector3(0f, 0.9f, 0f);
        public Vector3 BoxSize = new Vector3(0.5f, 1.7f, 0.5f);
        /// <summary>
        /// Upward speed range, in world units per second. It is applied through velocity over
        /// lifetime, because the start speed is zero.
        /// </summary>
        public float MinRise = 0.3f;
        public float MaxRise = 0.8f;
        /// <summary>
        /// Horizontal speed on both x and z is drawn from minus to plus this value.
        /// </summary>
        public float Spread = 0.1f;
        /// <summary>
        /// Orbital speed about the y axis; zero leaves orbiting off.
        /// </summary>
        public float Orbit;
        public bool Shrink;
        /// <summary>
        /// Caps how many particles can be alive at once.
        /// </summary>
        public int MaxParticles = 60;
        public float EmitSeconds;        // > 0 emits for this long instead of looping
    }

    internal static class ParticleFx
    {
        private static Texture2D _softDot;
        private static Material _blended;
        private static Material _additive;
        private const int RenderQueue = 3100;

        public static ParticleSystem Add(GameObject parent, string name, ParticleSpec spec)
        {
            var material = MaterialFor(spec.Additive);
            if (material == null) { return null; }

            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A freshly added system may already be playing. It is stopped and cleared first
            // because Unity does not allow changing the duration of a playing system.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            // Loops only for continuous emission; a burst or a timed emission plays once. For
            // example, EmitSeconds 2 with Rate 30 emits about 60 particles over two seconds, then
            // stops.
            main.loop = spec.Burst == 0 && spec.EmitSeconds <= 0f;
            if (spec.EmitSeconds > 0f) { main.duration = spec.EmitSeconds; }
            // All movement comes from velocity over lifetime, set below.
            main.startSpeed = 0f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(spec.MinLife, spec.MaxLife);
            main.startSize = new ParticleSystem.MinMaxCurve(spec.MinSize, spec.MaxSize);
            main.startColor = new ParticleSystem.MinMaxGradient(spec.ColorA, spec.ColorB);
            // World space leaves emitted particles where they were when the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = spec.MaxParticles;

            var emission = ps.emission;
            emission.rateOverTime = spec.Rate;
            if (spec.Burst > 0) { emission.SetBursts(new[] { new ParticleSystem.Burst(0f, spec.Burst) }); }

            var shape = ps.shape;
            if (spec.RingRadius > 0f)
            {
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = spec.RingRadius;
                // A zero thickness emits from the circle's edge only. The 90-degree turn lays the
                // ring flat, slightly above the parent's origin.
                shape.radiusThickness = 0f;
                shape.rotation = new Vector3(90f, 0f, 0f);
                shape.position = new Vector3(0f, 0.1f, 0f);
            }
            else
            {
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.position = spec.BoxCenter;
                shape.scale = spec.BoxSize;
            }

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(-spec.Spread, spec.Spread);
            velocity.y = new ParticleSystem.MinMaxCurve(spec.MinRise, spec.MaxRise);
            velocity.z = new ParticleSystem.MinMaxCurve(-spec.Spread, spec.Spread);
            if (spec.Orbit != 0f) { velocity.orbitalY = new ParticleSystem.MinMaxCurve(spec.Orbit); }

            if (spec.Shrink)
            {
                var size = ps.sizeOverLifetime;
                size.enabled = true;
                // Size scales linearly from full at birth to zero at death.
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            }

            var fade = new Gradient();
            // White colour keys leave the start colour untouched. Alpha rises from 0 to full over
            // the first fifth of the lifetime, then falls back to 0 at its end.
            fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            var color = ps.colorOverLifetime;
            color.enabled = true;
            color.color = new ParticleSystem.MinMaxGradient(fade);

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            ps.Play();
            return ps;
        }

        // An additive material when one can be built, else the plain blended one.
        private static Material MaterialFor(bool additive)
        {
            // If Sprites/Default is missing, _blended stays null and the shader is looked up again
            // on each call.
            if (_blended == null) { _blended = Build("Sprites/Default"); }
            // When no additive shader is found, the blended material stands in, so additive specs
            // still draw, only less bright.
            if (_additive == null) { _additive = BuildAdditive() ?? _blended; }
            return additive ? _additive : _blended;
        }

        // Found by name among the loaded shaders: additive and not hidden, a particle shader preferred.
        private static Material BuildAdditive()
        {
            Shader best = null;
            foreach (var candidate in Resources.FindObjectsOfTypeAll<Shader>())
            {
                string name = candidate.name;
                // The first matching shader is kept as a fallback, but it is replaced by the first
                // whose name also contains "particle", and the search stops there.
                if (name.IndexOf("add", System.StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                if (name.IndexOf("Hidden", System.StringComparison.OrdinalIgnoreCase) >= 0) { continue; }
                bool particle = name.IndexOf("particle", System.StringComparison.OrdinalIgnoreCase) >= 0;
                if (best == null || particle) { best = candidate; }
                if (particle) { break; }
            }
            ModServices.Log.Info("Efectos: shader aditivo " + (best != null ? best.name : "ninguno, brillan menos") + ".");
            return best != null ? Build(best) : null;
        }

        private static Material Build(string shaderName)
        {
            Shader shader = Shader.Find(shaderName);
            if (shader == null) { ModServices.Log.Warning("Efectos: no esta el shader " + shaderName + ", sin esas particulas."); return null; }
            return Build(shader);
        }

        private static Material Build(Shader shader)
        {
            if (_softDot == null) { _softDot = BuildSoftDot(); }
            // Every material shares one soft-dot texture and the same render queue.
            return new Material(shader) { mainTexture = _softDot, renderQueue = RenderQueue };
        }

        // One soft round mote, white so the particle colour alone decides its colour.
        private static Texture2D BuildSoftDot()
        {
            const int size = 32;
            var dot = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // With 32 pixels the centre lies at 15.5, between pixels. Distance is divided by it,
            // so the midpoints of the edges reach 1.
            float centre = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float distance = Mathf.Sqrt((x - centre) * (x - centre) + (y - centre) * (y - centre)) / centre;
                    // Alpha falls linearly from 1 at the centre to 0 at that radius, and the
                    // corners are clamped to 0. For example, pixel (8, 15) lies about 7.52 pixels
                    // out, a distance of 0.485, giving alpha about 0.52.
                    float alpha = Mathf.Clamp01(1f - distance);
                    dot.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            // Uploads the pixels written by SetPixel to the texture.
            dot.Apply();
            return dot;
        }
    }
}
