/*
 * Builds a 44-byte WAV in memory: a RIFF header, a 16-byte PCM fmt chunk and a data chunk of
 * little-endian shorts.
 */
using System;
using System.IO;
using System.Text;

/// <summary>Writes a 16-bit PCM WAV file, as a user would drop one into sfx/.</summary>
internal static class Wav
{
    public static byte[] Pcm16(int rate, int channels, short[] samples, int bits = 16)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF"));
        w.Write(36 + samples.Length * 2);
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16);
        w.Write((short)1);
        w.Write((short)channels);
        w.Write(rate);
        w.Write(rate * channels * 2);
        w.Write((short)(channels * 2));
        // Only this field follows bits. The sizes and rates above still count two bytes per
        // sample.
        w.Write((short)bits);
        w.Write(Encoding.ASCII.GetBytes("data"));
        w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write(s);
        return ms.ToArray();
    }
}
