// Stand-in only (Unity has no such class): the engine's player loop, driven by whoever hosts
// the stand-ins (the start, the tests). Step runs one frame: Time advances, the keys pressed
// since the last frame are down, live behaviours get Start and Update, and timed destroys fire.
// Objects and Played let the host see the live objects (to list or click the UI) and the sounds.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<KeyCode> Pressed = new List<KeyCode>();
        private static readonly List<(Object target, float at)> Doomed = new List<(Object, float)>();
        private static readonly List<AudioClip> PlayedClips = new List<AudioClip>();

        /// <summary>The live game objects, active or not, in creation order.</summary>
        public static IReadOnlyList<GameObject> Objects => GameObject.All;

        /// <summary>Every clip an AudioSource has played, oldest first.</summary>
        public static IReadOnlyList<AudioClip> Played => PlayedClips;

        internal static void Heard(AudioClip clip) => PlayedClips.Add(clip);

        /// <summary>Queues a key press: GetKeyDown answers true for it during the next frame.</summary>
        public static void Press(KeyCode key) => Pressed.Add(key);

        internal static void DestroyLater(Object obj, float at) => Doomed.Add((obj, at));

        /// <summary>Runs one frame of <paramref name="deltaTime"/> seconds.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Input.Down.Clear();
            foreach (KeyCode key in Pressed) Input.Down.Add(key);
            Pressed.Clear();

            foreach (Behaviour b in Behaviour.Live.ToList())
            {
                if (b.m_destroyed || !b.enabled || b.gameObject == null || !b.gameObject.activeInHierarchy) continue;
                if (!b.m_started)
                {
                    b.m_started = true;
                    b.Send("Start");
                }
                if (!b.m_destroyed) b.Send("Update");
            }

            foreach (var d in Doomed.Where(d => d.at <= Time.time).ToList())
            {
                Doomed.Remove(d);
                Object.DestroyImmediate(d.target);
            }
            Input.Down.Clear();
        }
    }
}
