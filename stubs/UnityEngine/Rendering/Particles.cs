// Stand-in for UnityEngine.ParticleSystem, its renderer and helpers (AnimationCurve, Gradient).
// No particle is simulated: the modules, which the caller writes through local copies as in
// Unity, hand every value to the system that holds it; Play and Stop keep the playing state.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public enum ParticleSystemSimulationSpace { Local, World }

    public enum ParticleSystemShapeType { Sphere, Box = 5, Circle = 10 }

    public class AnimationCurve
    {
        private readonly (float time, float value)[] _keys;

        private AnimationCurve(params (float, float)[] keys) { _keys = keys; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve((timeStart, valueStart), (timeEnd, valueEnd));
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        private GradientColorKey[] _colorKeys;
        private GradientAlphaKey[] _alphaKeys;

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = colorKeys;
            _alphaKeys = alphaKeys;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        /// <summary>The values the modules were given, by module and name.</summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private bool _playing = true;

        public void Play() => _playing = true;

        /// <summary>
        /// Both arguments are ignored and only the playing flag changes. In Unity, withChildren
        /// also stops the child systems, and StopEmittingAndClear also removes the particles that
        /// are alive.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => _playing = false;

        public MainModule main => new MainModule(_values);
        public EmissionModule emission => new EmissionModule(_values);
        public ShapeModule shape => new ShapeModule(_values);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(_values);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(_values);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(_values);

        internal override object CloneComponent()
        {
            var copy = (ParticleSystem)base.CloneComponent();
            copy._values.Clear();
            foreach (var pair in _values) copy._values[pair.Key] = pair.Value;
            return copy;
        }

        public struct MinMaxCurve
        {
            private readonly float _min, _max;
            private readonly AnimationCurve _curve;

            public MinMaxCurve(float constant) : this(constant, constant) { }

            public MinMaxCurve(float min, float max) { _min = min; _max = max; _curve = null; }

            public MinMaxCurve(float multiplier, AnimationCurve curve) { _min = _max = multiplier; _curve = curve; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            private readonly Color _min, _max;
            private readonly Gradient _gradient;

            public MinMaxGradient(Color min, Color max) { _min = min; _max = max; _gradient = null; }

            public MinMaxGradient(Gradient gradient) { _min = _max = Color.white; _gradient = gradient; }
        }

        public struct Burst
        {
            private readonly float _time;
            private readonly short _count;

            public Burst(float time, short count) { _time = time; _count = count; }
        }

        public struct MainModule
        {
            private readonly Dictionary<string, object> _v;
            internal MainModule(Dictionary<string, object> v) { _v = v; }

            /// <summary>
            /// Each module property here can only be set, and it lands in the system's value table.
            /// In Unity the same properties can also be read back.
            /// </summary>
            public bool loop { set => _v["main.loop"] = value; }
            public float duration { set => _v["main.duration"] = value; }
            public MinMaxCurve startSpeed { set => _v["main.startSpeed"] = value; }
            public MinMaxCurve startLifetime { set => _v["main.startLifetime"] = value; }
            public MinMaxCurve startSize { set => _v["main.startSize"] = value; }
            public MinMaxGradient startColor { set => _v["main.startColor"] = value; }
            public ParticleSystemSimulationSpace simulationSpace { set => _v["main.simulationSpace"] = value; }
            public int maxParticles { set => _v["main.maxParticles"] = value; }
        }

        public struct EmissionModule
        {
            private readonly Dictionary<string, object> _v;
            internal EmissionModule(Dictionary<string, object> v) { _v = v; }

            public bool enabled { set => _v["emission.enabled"] = value; }
            public MinMaxCurve rateOverTime { set => _v["emission.rateOverTime"] = value; }
            public void SetBursts(Burst[] bursts) => _v["emission.bursts"] = bursts;
        }

        public struct ShapeModule
        {
            private readonly Dictionary<string, object> _v;
            internal ShapeModule(Dictionary<string, object> v) { _v = v; }

            public ParticleSystemShapeType shapeType { set => _v["shape.shapeType"] = value; }
            public float radius { set => _v["shape.radius"] = value; }
            public float radiusThickness { set => _v["shape.radiusThickness"] = value; }
            public Vector3 rotation { set => _v["shape.rotation"] = value; }
            public Vector3 position { set => _v["shape.position"] = value; }
            public Vector3 scale { set => _v["shape.scale"] = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly Dictionary<string, object> _v;
            internal VelocityOverLifetimeModule(Dictionary<string, object> v) { _v = v; }

            public bool enabled { set => _v["velocityOverLifetime.enabled"] = value; }
            public ParticleSystemSimulationSpace space { set => _v["velocityOverLifetime.space"] = value; }
            public MinMaxCurve x { set => _v["velocityOverLifetime.x"] = value; }
            public MinMaxCurve y { set => _v["velocityOverLifetime.y"] = value; }
            public MinMaxCurve z { set => _v["velocityOverLifetime.z"] = value; }
            public MinMaxCurve orbitalY { set => _v["velocityOverLifetime.orbitalY"] = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly Dictionary<string, object> _v;
            internal SizeOverLifetimeModule(Dictionary<string, object> v) { _v = v; }

            public bool enabled { set => _v["sizeOverLifetime.enabled"] = value; }
            public MinMaxCurve size { set => _v["sizeOverLifetime.size"] = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly Dictionary<string, object> _v;
            internal ColorOverLifetimeModule(Dictionary<string, object> v) { _v = v; }

            public bool enabled { set => _v["colorOverLifetime.enabled"] = value; }
            public MinMaxGradient color { set => _v["colorOverLifetime.color"] = value; }
        }
    }
}
