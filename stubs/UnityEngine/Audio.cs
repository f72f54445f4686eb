// Stand-in for Unity's audio (AudioSource, AudioClip, UnityEngine.Audio.AudioMixerGroup); engine stand-in, not the real engine. Nothing is heard: sources keep time.
using System;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        /// <summary>
        /// The stream argument is ignored in this stub; in Unity it makes a clip that streams its
        /// data.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = Math.Max(1, channels), frequency = frequency, data = new float[lengthSamples * Math.Max(1, channels)] };
        }
        public bool SetData(float[] values, int offsetSamples)
        {
            int start = offsetSamples * channels;
            int n = Math.Min(values.Length, data.Length - start);
            if (n <= 0) return false;
            Array.Copy(values, 0, data, start, n);
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            int start = offsetSamples * channels;
            int n = Math.Min(values.Length, data.Length - start);
            if (n <= 0) return false;
            Array.Copy(data, start, values, 0, n);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool mute;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        bool playing;
        float startedAt, until = -1f;

        public void Play() { playing = true; startedAt = Time.time; until = -1f; }
        public void Stop() { playing = false; }
        // Not Unity API: plays for a set time (the game's TTS speaks this way).
        public void PlayFor(float seconds) { playing = true; startedAt = Time.time; until = Time.time + seconds; }
        public bool isPlaying
        {
            get
            {
                if (!playing || !isActiveAndEnabled) return false;
                if (until >= 0f) return Time.time < until;
                if (clip == null) return false;
                // Playback end here ignores pitch, unlike Unity, where a higher pitch makes a clip
                // finish sooner.
                return loop || Time.time < startedAt + clip.length;
            }
        }
    }
}
