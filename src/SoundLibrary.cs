using System.Collections.Generic;
using UnityEngine;

namespace IxreVia;

// The mod's own sounds: raw 16-bit mono PCM files embedded in the assembly, each made into an
// AudioClip once.
internal static class SoundLibrary
{
    private const int Frequency = 44100;
    private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

    /// <summary>
    /// Null when the assembly holds no sound of that name; a missing sound is looked up once.
    /// </summary>
    internal static AudioClip Get(string name)
    {
        if (clips.TryGetValue(name, out var cached)) return cached;
        AudioClip clip = null;
        using (var stream = typeof(SoundLibrary).Assembly.GetManifestResourceStream(name))
        {
            if (stream != null)
            {
                var bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
                var samples = new float[bytes.Length / 2];
                for (int i = 0; i < samples.Length; i++) samples[i] = (short)(bytes[2 * i] | bytes[2 * i + 1] << 8) / 32768f;
                clip = AudioClip.Create(name, samples.Length, 1, Frequency, false);
                clip.SetData(samples, 0);
            }
        }
        clips[name] = clip;
        return clip;
    }
}
