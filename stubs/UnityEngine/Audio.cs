// Stand-in for Unity's audio: AudioClip (a name and a length), AudioSource (its settings; PlayOneShot
// prints "[sound] <clip> <volume>" to standard output, nothing is mixed) and, in UnityEngine.Audio,
// AudioMixer and AudioMixerGroup as named objects. Written from what src/ and the host call.
using System;
using System.Globalization;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        /// <summary>Seconds: samples / frequency.</summary>
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("AudioClip.Create needs positive samples, channels and frequency");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }
    }

    public class AudioSource : Behaviour
    {
        private float m_playStart;
        private bool m_playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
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

        /// <summary>Starts the source's own clip; only isPlaying follows it.</summary>
        public void Play()
        {
            if (!clip || !isActiveAndEnabled) return;
            m_playStart = Time.time;
            m_playing = true;
        }

        public void Stop() => m_playing = false;

        /// <summary>True from Play until the clip's length (over pitch) has passed, or Stop; always while looping.</summary>
        public bool isPlaying =>
            m_playing && clip && (loop || Time.time - m_playStart < clip.length / Math.Max(Math.Abs(pitch), 1e-3f));
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object { }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}
