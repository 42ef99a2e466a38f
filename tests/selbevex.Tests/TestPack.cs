using System.Text;
using Newtonsoft.Json;

namespace selbevex.Tests;

/// <summary>Writes pack containers (.toc) and 16-bit PCM WAV data for the tests.</summary>
public static class TestPack
{
    // [Int64 LE length][JSON table of contents][data], positions counted from the end of the JSON
    public static void Write(string tocPath, IDictionary<string, byte[]> files)
    {
        var entries = new List<object>();
        long position = 0;
        foreach (var file in files)
        {
            entries.Add(new { FullPath = file.Key, Position = position, Length = file.Value.Length });
            position += file.Value.Length;
        }
        var toc = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(entries));
        using var stream = File.Create(tocPath);
        stream.Write(BitConverter.GetBytes((long)toc.Length));
        stream.Write(toc);
        foreach (var file in files.Values)
            stream.Write(file);
    }

    public static byte[] Wav(short[] interleavedStereo)
    {
        var data = new byte[interleavedStereo.Length * 2];
        Buffer.BlockCopy(interleavedStereo, 0, data, 0, data.Length);
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data.Length); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)2);
        w.Write(44100); w.Write(44100 * 4); w.Write((short)4); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length); w.Write(data);
        w.Flush();
        return ms.ToArray();
    }

    public static short[] Tone(int frames, double hz, short amplitude)
    {
        var samples = new short[frames * 2];
        for (int i = 0; i < frames; i++)
            samples[2 * i] = samples[2 * i + 1] = (short)(amplitude * Math.Sin(2 * Math.PI * hz * i / 44100));
        return samples;
    }
}
