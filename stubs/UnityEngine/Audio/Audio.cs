// Stand-in for Unity's audio (AudioClip, AudioSource, UnityEngine.Audio.AudioMixerGroup). No sound
// is made: a clip keeps its samples, and a source that plays is written down in
// EngineLoop.Played so the host can show what was heard.
using System;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data;
        private int _channels;
        private int _frequency;

        public float length => _frequency <= 0 || _channels <= 0 ? 0f : (float)_data.Length / _channels / _frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, _data = new float[lengthSamples * channels], _channels = channels, _frequency = frequency };

        /// <summary>Copies the samples in from the offset; false when they do not fit the clip.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * _channels + data.Length > _data.Length) return false;
            Array.Copy(data, 0, _data, offsetSamples * _channels, data.Length);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float spatialBlend { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public void Play()
        {
            if (clip != null) EngineLoop.Heard(clip);
        }
    }
}
