// Stand-in for UnityEngine's audio (Unity can't be had here): clips keep their samples, sources keep their settings and play time; nothing sounds.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public sealed partial class AudioClip : Object
    {
        private float[] samplesData;
        private float[] data => samplesData ?? (samplesData = new float[(long)samples * channels]);

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels, n = Math.Min(data.Length, this.data.Length - start);
            if (n <= 0) return false;
            Array.Copy(data, 0, this.data, start, n);
            return true;
        }

    }

    public partial class AudioSource : Behaviour
    {
        private double started = double.NaN;
        private bool paused;
        private float pausedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }

        /// <summary>
        /// Elapsed play time is the time since Play by Time.timeAsDouble, times the absolute pitch,
        /// where Unity reads it from the audio actually playing.
        /// </summary>
        private float Elapsed => paused ? pausedAt : double.IsNaN(started) ? 0f : (float)(Time.timeAsDouble - started) * Math.Abs(pitch);

        // Playing from Play until Stop, or until the clip's length has passed when it does not loop.
        public bool isPlaying => !double.IsNaN(started) && !paused && (loop && clip != null || Elapsed < (clip != null ? clip.length : 0f));

        public float time
        {
            get { float t = Elapsed; return clip == null || clip.length <= 0f ? 0f : loop ? t % clip.length : Math.Min(t, clip.length); }
            set { if (!double.IsNaN(started)) started = Time.timeAsDouble - value / Math.Max(0.0001f, Math.Abs(pitch)); pausedAt = value; }
        }

        public void Play() { started = Time.timeAsDouble; paused = false; }
        public void Stop() { started = double.NaN; paused = false; }
        public void Pause() { if (!paused) { pausedAt = Elapsed; paused = true; } }
        /// <summary>
        /// PlayOneShot does nothing in this stub and leaves isPlaying and time as they were, while
        /// Unity plays the clip once on this source.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixer : Object
    {
        private readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
        private readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();

        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>
        /// SetFloat stores any name and always returns true, and GetFloat finds any name set
        /// before, whereas Unity returns false for a parameter the mixer does not expose.
        /// </summary>
        public bool SetFloat(string name, float value) { parameters[name] = value; return true; }
        public bool GetFloat(string name, out float value) => parameters.TryGetValue(name, out value);

        // Groups are matched by a part of their name, as Unity's path search; "" gives all.
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => groups.FindAll(g => g.name.IndexOf(subPath ?? "", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();

        public AudioMixerGroup AddGroup(string name)
        {
            var g = new AudioMixerGroup { name = name, audioMixer = this };
            groups.Add(g);
            return g;
        }
    }

    public partial class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }
}
