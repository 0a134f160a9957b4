// Stand-in for UnityEngine's audio types (AudioClip, AudioSource): headless, written from the plug-in's calls;
// not Unity's code. Clips keep their samples; nothing is heard, but the last one-shot is recorded for the host.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        // Interleaved samples, channels per frame.
        float[] _data;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                _data = new float[lengthSamples * channels]
            };
        }

        // offsetSamples counts frames; data runs on from there and is cut at the clip's end.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            var start = offsetSamples * channels;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            var start = offsetSamples * channels;
            Array.Copy(_data, start, data, 0, Math.Min(data.Length, _data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }
        public float pitch { get; set; } = 1f;
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        float _volume = 1f;

        // HOST-FACING (not Unity API): the last one-shot any source played, and its effective
        // volume (volumeScale times the source's volume).
        public static AudioClip LastPlayedClip { get; private set; }
        public static float LastPlayedVolume { get; private set; }

        // Like Unity, a null clip or a disabled/inactive source plays nothing.
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null || !isActiveAndEnabled) return;
            LastPlayedClip = clip;
            LastPlayedVolume = volumeScale * volume;
        }
    }
}
