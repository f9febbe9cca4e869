// Stand-in for Unity's audio: AudioClip (a name and a length), AudioSource (its settings; PlayOneShot
// prints "[sound] <clip> <volume>" to standard output, nothing is mixed) and, in UnityEngine.Audio,
// AudioMixerGroup as a named object. Written from what src/ and the host call.
using System;
using System.Globalization;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        private AudioClip() { }

        public int samples { get; private set; }
        public int frequency { get; private set; }
        /// <summary>Seconds: samples / frequency.</summary>
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("AudioClip.Create needs positive samples, channels and frequency");
            return new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
        }
    }

    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Prints "[sound] name volume" (clip volumeScale times the source's volume). Like
        /// Unity, nothing plays without a clip or from a source that is disabled or inactive.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (!clip || !isActiveAndEnabled) return;
            System.Console.WriteLine("[sound] " + clip.name + " " + (volumeScale * volume).ToString("0.##", CultureInfo.InvariantCulture));
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
