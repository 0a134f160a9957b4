/*
 * Builds every sound effect as a mono 44.1 kHz clip computed from a formula of time and duration,
 * then swaps in any 16-bit PCM WAV file of the same short name found in an sfx folder beside the
 * plugin assembly. Awake must run first: it sets the shared Instance, adds two AudioSources,
 * synthesizes each clip through Make and then tries Load on each. The public methods fire
 * one-shots scaled by the configured SFX volume. Ticks use their own source, so their per-call
 * pitch changes never alter the effects playing on the general source.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace GladiatorArena.UI;

sealed class GladiatorAudio : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so the most recently awakened component is the one callers reach.
    /// </summary>
    public static GladiatorAudio Instance { get; private set; }
    const int Rate = 44100;
    /// <summary>
    /// Shared note frequencies: victory starts all four in turn, and jackpot cycles through them by
    /// index modulo four.
    /// </summary>
    static readonly float[] Chord = { 261.6f, 329.6f, 392f, 523.3f };

    AudioSource _fx, _tick;
    AudioClip _whoosh, _tickClip, _impact, _kill, _cleared, _victory, _slide, _tierUp;
    AudioClip _cash, _countTick, _jackpot;

    void Awake()
    {
        Instance = this;
        _fx = gameObject.AddComponent<AudioSource>();
        _tick = gameObject.AddComponent<AudioSource>();
        foreach (var s in new[] { _fx, _tick })
        {
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            // Lets these sources keep sounding while AudioListener.pause is set.
            s.ignoreListenerPause = true;
        }

        // Each wave lambda receives t, the sample time in seconds, and d, the clip length. Here
        // the sine envelope is zero at both ends and peaks at mid-clip.
        _whoosh = Make("ga_whoosh", 0.55f, (t, d) =>
        {
            float env = Mathf.Sin(Mathf.PI * t / d);
            float freq = Mathf.Lerp(180f, 900f, t / d);
            return ((UnityEngine.Random.value * 2f - 1f) * 0.25f + Mathf.Sin(2f * Mathf.PI * freq * t) * 0.06f) * env * 0.6f;
        });
        _tickClip = Make("ga_tick", 0.04f, (t, d) =>
        {
            float env = Mathf.Exp(-t * 120f);
            return (Mathf.Sin(2f * Mathf.PI * 1400f * t) * 0.35f + (UnityEngine.Random.value * 2f - 1f) * 0.18f) * env;
        });
        _impact = Make("ga_impact", 0.6f, (t, d) =>
        {
            float body = Mathf.Sin(2f * Mathf.PI * Mathf.Lerp(110f, 48f, t / d) * t) * 0.7f * Mathf.Exp(-t * 9f);
            float clank = (Mathf.Sin(2f * Mathf.PI * 820f * t) + 0.6f * Mathf.Sin(2f * Mathf.PI * 1310f * t)) * 0.12f * Mathf.Exp(-t * 14f);
            float smack = ((UnityEngine.Random.value * 2f - 1f) * 0.3f) * Mathf.Exp(-t * 90f);
            return body + clank + smack;
        });
        _kill = Make("ga_kill", 0.28f, (t, d) =>
        {
            float bell = (Mathf.Sin(2f * Mathf.PI * 520f * t) + 0.5f * Mathf.Sin(2f * Mathf.PI * 780f * t)) * 0.22f * Mathf.Exp(-t * 14f);
            // The gain ramps from 0 to 1 over the first 4 ms, about 176 samples, so the bell does
            // not start with a step.
            return bell * Mathf.Clamp01(t / 0.004f);
        });
        _cleared = Make("ga_cleared", 0.9f, (t, d) =>
        {
            // Three notes of 0.12 s each. The value e restarts at each note so its decay begins
            // fresh, and the last note decays at rate 3 instead of 10 so it rings out.
            float f = t < 0.12f ? 523.3f : t < 0.24f ? 659.3f : 784f;
            float e = t < 0.12f ? t : t < 0.24f ? t - 0.12f : t - 0.24f;
            float tone = Mathf.Sin(2f * Mathf.PI * f * t) + 0.3f * Mathf.Sin(2f * Mathf.PI * f * 2f * t);
            return tone * 0.2f * Mathf.Exp(-e * (t < 0.24f ? 10f : 3f));
        });
        _victory = Make("ga_victory", 2.2f, (t, d) =>
        {
            float s = 0f;
            for (int i = 0; i < Chord.Length; i++)
            {
                float onset = i * 0.11f;
                if (t < onset) continue;
                float e = t - onset;
                s += (Mathf.Sin(2f * Mathf.PI * Chord[i] * e) + 0.35f * Mathf.Sin(2f * Mathf.PI * Chord[i] * 2f * e)) * Mathf.Exp(-e * 1.6f);
            }
            // Fades out over the final 0.4 s. At t = 2.0 the gain is (2.2 - 2.0) / 0.4 = 0.5.
            return s * 0.12f * Mathf.Clamp01((d - t) / 0.4f);
        });
        _tierUp = Make("ga_tierup", 0.7f, (t, d) =>
        {
            float f = t < 0.09f ? 659.3f : 987.8f;
            float e = t < 0.09f ? t : t - 0.09f;
            float tone = (Mathf.Sin(2f * Mathf.PI * f * t) + 0.4f * Mathf.Sin(2f * Mathf.PI * f * 2f * t)) * Mathf.Exp(-e * (t < 0.09f ? 18f : 5f));
            float sparkleHz = 2637f, swellHz = 9f;
            float sparkle = Mathf.Sin(2f * Mathf.PI * sparkleHz * t) * Mathf.Sin(2f * Mathf.PI * swellHz * t) * 0.25f * Mathf.Exp(-t * 4f);
            return (tone + sparkle) * 0.18f;
        });
        _cash = Make("ga_cash", 0.9f, (t, d) =>
        {
            float burst = (UnityEngine.Random.value * 2f - 1f) * 0.35f * Mathf.Exp(-t * 70f);
            float first = t < 0.07f ? 0f : (Mathf.Sin(2f * Mathf.PI * 2093f * t) + 0.6f * Mathf.Sin(2f * Mathf.PI * 3136f * t)) * Mathf.Exp(-(t - 0.07f) * 7f);
            float second = t < 0.15f ? 0f : (Mathf.Sin(2f * Mathf.PI * 2637f * t) + 0.5f * Mathf.Sin(2f * Mathf.PI * 3951f * t)) * Mathf.Exp(-(t - 0.15f) * 5f);
            return burst + (first + second) * 0.11f;
        });
        _countTick = Make("ga_counttick", 0.05f, (t, d) =>
        {
            return Mathf.Sin(2f * Mathf.PI * 1760f * t) * 0.22f * Mathf.Exp(-t * 90f);
        });
        _slide = Make("ga_slide", 0.18f, (t, d) =>
        {
            return (UnityEngine.Random.value * 2f - 1f) * 0.14f * Mathf.Sin(Mathf.PI * t / d);
        });
        _jackpot = Make("ga_jackpot", 1.8f, (t, d) =>
        {
            float thump = Mathf.Sin(2f * Mathf.PI * Mathf.Lerp(90f, 40f, t / d) * t) * 0.6f * Mathf.Exp(-t * 4f);
            float sparks = 0f;
            for (int i = 0; i < 6; i++)
            {
                float onset = i * 0.07f;
                if (t < onset) continue;
                // Sparks 0 to 3 use the chord as it stands. Sparks 4 and 5 wrap to Chord[0] and
                // Chord[1] and double them, giving 523.2 Hz and 659.2 Hz.
                float f = Chord[i % 4] * (i >= 4 ? 2f : 1f);
                sparks += Mathf.Sin(2f * Mathf.PI * f * (t - onset)) * Mathf.Exp(-(t - onset) * 2.5f);
            }
            return thump + sparks * 0.1f;
        });

        // override with WAV files from the sfx folder beside the plugin when present
        Load(ref _whoosh, "whoosh"); Load(ref _tickClip, "tick"); Load(ref _impact, "impact");
        Load(ref _kill, "kill"); Load(ref _cleared, "cleared"); Load(ref _victory, "victory");
        Load(ref _slide, "slide"); Load(ref _tierUp, "tierup");
        Load(ref _cash, "cash"); Load(ref _countTick, "counttick"); Load(ref _jackpot, "jackpot");
    }

    public void Whoosh() => Play(_whoosh);
    public void Impact() => Play(_impact);
    public void Kill() => Play(_kill);
    public void Cleared() => Play(_cleared);
    public void Victory() => Play(_victory);
    public void Slide() => Play(_slide, 0.8f);
    public void TierUp() => Play(_tierUp);
    public void Cash() => Play(_cash);
    public void Jackpot() => Play(_jackpot);

    public void CountTick(float progress)
    {
        if (_tick == null) return;
        // Pitch rises with progress, so progress 0.5 gives 1.25. Values outside 0 to 1 are clamped
        // first.
        _tick.pitch = Mathf.Lerp(0.9f, 1.6f, Mathf.Clamp01(progress));
        _tick.PlayOneShot(_countTick, 0.5f * GladiatorConfig.SFXVolume.Value);
    }

    public void Tick(float progress, bool high)
    {
        if (_tick == null) return;
        // Pitch falls from 1.55 at progress 0 to 0.82 at progress 1. The high flag multiplies by
        // 1.18, so progress 1 with high set gives about 0.968.
        float p = Mathf.Lerp(1.55f, 0.82f, Mathf.Clamp01(progress)) * (high ? 1.18f : 1f);
        _tick.pitch = p;
        _tick.PlayOneShot(_tickClip, 0.55f * GladiatorConfig.SFXVolume.Value);
    }

    void Play(AudioClip clip, float volume = 1f)
    {
        // Calls made before Awake, or with a clip that failed to build, do nothing.
        if (clip == null || _fx == null) return;
        _fx.PlayOneShot(clip, volume * GladiatorConfig.SFXVolume.Value);
    }

    static void Load(ref AudioClip clip, string name)
    {
        try
        {
            // If the assembly directory is null, the path becomes relative, sfx/name.wav. Any I/O
            // or parse exception is logged as a warning and the synthesized clip stays in place.
            string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", "sfx", name + ".wav");
            if (!File.Exists(path)) return;
            var c = ReadWav(File.ReadAllBytes(path), "ga_" + name);
            // The clip is replaced only when parsing yields a clip. A missing or unreadable file
            // keeps the generated sound.
            if (c != null) clip = c;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"SFX {name}: {e.Message}"); }
    }

    static AudioClip ReadWav(byte[] b, string name)
    {
        // The check needs at least a 44-byte header and looks only at the first byte of each RIFF
        // and WAVE tag. Without a fmt chunk, mono, 44100 Hz and 16 bits are assumed.
        if (b.Length < 44 || b[0] != 'R' || b[8] != 'W') return null;
        int ch = 1, rate = Rate, bits = 16, i = 12;
        // Walks the chunk list that follows the 12-byte RIFF header.
        while (i + 8 <= b.Length)
        {
            string id = Encoding.ASCII.GetString(b, i, 4);
            int size = BitConverter.ToInt32(b, i + 4);
            int o = i + 8;
            // Channels, sample rate and bits are read at fmt offsets 2, 4 and 14. They affect
            // decoding only if this chunk comes before the data chunk.
            if (id == "fmt ") { ch = BitConverter.ToInt16(b, o + 2); rate = BitConverter.ToInt32(b, o + 4); bits = BitConverter.ToInt16(b, o + 14); }
            else if (id == "data")
            {
                if (bits != 16 || ch < 1) return null;
                // The declared size is clamped to the bytes actually present. The value n counts
                // 16-bit samples across all channels, so a 4000-byte stereo chunk gives n = 2000
                // and 1000 frames. An odd trailing byte is dropped.
                int end = Math.Min(size, b.Length - o), n = end / 2;
                var samples = new float[n];
                for (int j = 0; j < n; j++) samples[j] = BitConverter.ToInt16(b, o + j * 2) / 32768f;
                var clip = AudioClip.Create(name, n / ch, ch, rate, false);
                clip.SetData(samples, 0);
                clip.hideFlags = HideFlags.HideAndDontSave;
                return clip;
            }
            // RIFF chunks are padded to an even length, so an odd size skips one extra byte.
            i = o + size + (size & 1);
        }
        return null;
    }

    static AudioClip Make(string name, float seconds, Func<float, float, float> wave)
    {
        // A 0.04 s tick yields ceil(0.04 * 44100) = 1764 samples.
        int n = Mathf.CeilToInt(seconds * Rate);
        var samples = new float[n];
        for (int i = 0; i < n; i++)
            samples[i] = Mathf.Clamp(wave(i / (float)Rate, seconds), -1f, 1f);
        var clip = AudioClip.Create(name, n, 1, Rate, false);
        clip.SetData(samples, 0);
        // HideAndDontSave keeps the runtime clip out of the hierarchy and out of saves, and stops
        // UnloadUnusedAssets from freeing it.
        clip.hideFlags = HideFlags.HideAndDontSave;
        return clip;
    }
}
