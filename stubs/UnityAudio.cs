// Stand-in for the Unity engine's audio types (UnityEngine): clips hold their samples and an
// AudioSource keeps what it played; nothing is heard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private float[] samples;
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samplesPerChannel { get; private set; }
        public float length { get { return (float)samplesPerChannel / frequency; } }

        /// <summary>
        /// The stream flag is ignored in this stub and the clip always holds all its samples, while
        /// Unity's streamed clips get their data through a read callback.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samplesPerChannel = lengthSamples, channels = channels, frequency = frequency, samples = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public float spatialBlend, volume = 1f, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        [NonSerialized] public readonly List<AudioClip> played = new List<AudioClip>();

        public void PlayOneShot(AudioClip clip) { if (clip != null) played.Add(clip); }
    }
}
