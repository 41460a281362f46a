/*
 * Synthesises short sound effects in code as mono 44.1 kHz sample arrays, turns each into an
 * AudioClip on first use and caches it in a static field. Each play spawns a temporary non-spatial
 * AudioSource routed to one of AudioMan's mixer groups, and that source is destroyed after the
 * clip ends. Samples are written through AudioClip.SetData found by reflection, so a clip can
 * exist yet play silently.
 */
using System;
using System.Reflection;
using InvasionMod.Composition;
using InvasionMod.Core.Domain.Visit;
using UnityEngine;
using UnityEngine.Audio;

namespace InvasionMod.Infrastructure.Fx
{
    internal static class SynthAudio
    {
        private const int SampleRate = 44100;
        private const float WarHornFundamental = 73.42f;
        private const float HarmonicSum = 2.15f;

        private static readonly MethodInfo SetData = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) });
        private static AudioClip _thunder;
        private static AudioClip _triumph;
        private static AudioClip _warHorn;

        public static void Play(BannerSound sound)
        {
            switch (sound)
            {
                case BannerSound.Thunder: PlayThunder(); break;
                case BannerSound.Triumph: PlayTriumph(); break;
                // Any other banner sound plays nothing; the war horn is only reachable through
                // PlayWarHorn.
                default: return;
            }
        }

        public static void PlayThunder()
        {
            if (_thunder == null) { _thunder = Thunder(); }
            // Without AudioMan the mixer is null and the clip plays through the default output.
            Play(_thunder, AudioMan.instance != null ? AudioMan.instance.m_ambientMixer : null);
        }

        public static void PlayTriumph()
        {
            if (_triumph == null) { _triumph = Triumph(); }
            Play(_triumph, AudioMan.instance != null ? AudioMan.instance.m_guiMixer : null);
        }

        public static void PlayWarHorn()
        {
            if (_warHorn == null) { _warHorn = WarHorn(); }
            Play(_warHorn, AudioMan.instance != null ? AudioMan.instance.m_ambientMixer : null);
        }

        // A low horn note of four harmonics, with a swell at the start, a slight rise in pitch after
        // two seconds and a fade at the end.
        private static AudioClip WarHorn()
        {
            const int length = SampleRate * 3;
            var samples = new float[length];
            double phase = 0;
            for (int index = 0; index < length; index++)
            {
                float t = (float)index / SampleRate;
                // From two seconds on, pitch rises by 6% per second, reaching 1.06 times the base
                // at three seconds.
                float bend = t > 2f ? 1f + (t - 2f) * 0.06f : 1f;
                // Phase is accumulated per sample rather than computed from time, so the changing
                // pitch causes no jumps in the wave.
                phase += 2 * Math.PI * WarHornFundamental * bend / SampleRate;
                float tone = (float)(Math.Sin(phase) + 0.6 * Math.Sin(2 * phase) + 0.35 * Math.Sin(3 * phase) + 0.2 * Math.Sin(4 * phase));
                float swell = Mathf.Min(1f, t / 0.4f);
                float fade = Mathf.Min(1f, (3f - t) / 0.5f);
                // HarmonicSum is the sum of the four amplitudes (1 + 0.6 + 0.35 + 0.2), so the
                // tone stays within plus or minus 1 before the 0.7 gain. The fade falls to about
                // zero by the last sample.
                samples[index] = tone / HarmonicSum * 0.7f * swell * fade;
            }
            return Clip("cuerno", samples);
        }

        // Built on first need and kept.
        internal static AudioClip TriumphClip
        {
            get
            {
                if (_triumph == null) { _triumph = Triumph(); }
                return _triumph;
            }
        }

        // Plays a clip once, unpositioned, through the given mixer group.
        internal static AudioSource Play(AudioClip clip, AudioMixerGroup mixer)
        {
            var go = new GameObject("invasionmod_sonido");
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 0f;
            source.outputAudioMixerGroup = mixer;
            source.Play();
            // The object outlives the clip by a tenth of a second before it is destroyed.
            UnityEngine.Object.Destroy(go, clip.length + 0.1f);
            return source;
        }

        private static AudioClip Thunder()
        {
            const int length = SampleRate * 4;
            var samples = new float[length];
            // A fixed seed gives the same noise every time the clip is built.
            var rng = new System.Random(1234);
            float smoothed = 0;
            for (int i = 0; i < length; i++)
            {
                float t = (float)i / SampleRate;
                float white = (float)rng.NextDouble() * 2f - 1f;
                // A one-pole low-pass moves 2% toward each new noise value and keeps only the low
                // rumble. The gain of 7 below makes up the level this loses, and the clamp bounds
                // the result.
                smoothed += (white - smoothed) * 0.02f;
                float attack = Mathf.Min(1f, t / 0.05f);
                // The decay is exponential; by four seconds exp(-5.2) leaves about 0.6% of the
                // level.
                float decay = (float)Math.Exp(-t * 1.3f);
                // A swell of plus or minus 40% at 19 radians per second, about three times a
                // second.
                float rumble = 1f + 0.4f * (float)Math.Sin(t * 19f);
                samples[i] = Mathf.Clamp(smoothed * 7f * attack * decay * rumble, -1f, 1f);
            }
            return Clip("trueno", samples);
        }

        private static AudioClip Triumph()
        {
            float[] notes = { 220f, 277.18f, 329.63f, 440f };
            const int length = SampleRate * 2;
            var samples = new float[length];
            for (int i = 0; i < length; i++)
            {
                float t = (float)i / SampleRate;
                float tone = 0;
                foreach (var frequency in notes)
                {
                    tone += (float)Math.Sin(2 * Math.PI * frequency * t);
                }
                float attack = Mathf.Min(1f, t / 0.3f);
                // Full level is held until half a second, then decays exponentially; by two
                // seconds exp(-4.5) leaves about 1%.
                float release = (float)Math.Exp(-Math.Max(0f, t - 0.5f) * 3f);
                // Dividing by the four notes keeps the sum within plus or minus 1, and the 0.5
                // halves that peak.
                samples[i] = tone / notes.Length * 0.5f * attack * release;
            }
            return Clip("triunfo", samples);
        }

        // The samples are written through SetData found by reflection; a clip it cannot fill stays silent.
        private static AudioClip Clip(string name, float[] samples)
        {
            var clip = AudioClip.Create(name, samples.Length, 1, SampleRate, false);
            if (SetData == null || !(bool)SetData.Invoke(clip, new object[] { samples, 0 }))
            {
                ModServices.Log.Warning("Sonido: no se pudo cargar " + name + ", va a quedar mudo.");
            }
            return clip;
        }
    }
}
