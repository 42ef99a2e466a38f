/*
 * Saves and loads raw 16-bit sample arrays as WAV files and converts samples between short and
 * float form. WriteWave prepends a 44-byte header from GenerateWavHeader, fixed at PCM, two
 * channels, 16 bits and 44100 Hz, then writes the shorts as bytes. ReadWave skips the first 44
 * bytes without reading any format field and treats the rest as shorts. The float helpers scale by
 * 32768, so full-scale shorts map to roughly -1 to 1.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using static selbevex.SelbevexCoreGame;
using static selbevex.NGPackStorage;

namespace selbevex.Helpers
{
    public static class SampleTools
    {
        public static void WriteWave(string path, short[] sample)
        {
            // totalSampleCount gets the count of individual shorts across both channels, so the
            // header's data size of 2 bytes per short matches the bytes written below.
            var waveHeader = GenerateWavHeader(false, 2, 16, 44100, sample.Length);
            using (var stream = File.Create(path))
            {
                stream.Write(waveHeader, 0, waveHeader.Length);
                byte[] bytearray = new byte[sample.Length * 2];
                // BlockCopy counts in bytes, so the length is twice the short count.
                Buffer.BlockCopy(sample, 0, bytearray, 0, bytearray.Length);
                stream.Write(bytearray, 0, bytearray.Length);
            }
        }
        public static short[] ReadWave(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var waveHeader = new byte[44];
                // The header is only skipped, so a file with a different format or header size is
                // still read as 16-bit samples starting at byte 44.
                stream.Read(waveHeader, 0, 44);

                byte[] bytearray = new byte[stream.Length - 44];
                stream.Read(bytearray, 0, bytearray.Length);
                var sample = new short[bytearray.Length / 2];
                Buffer.BlockCopy(bytearray, 0, sample, 0, bytearray.Length);

                return sample;
            }
        }
        public static byte[] GenerateWavHeader(bool isFloatingPoint,
                                               ushort channelCount,
                                               ushort bitDepth,
                                               int sampleRate,
                                               int totalSampleCount)
        {
            using (var stream = new MemoryStream())
            {
                stream.Position = 0;

                // RIFF header.
                // Chunk ID.
                stream.Write(Encoding.ASCII.GetBytes("RIFF"), 0, 4);

                // Chunk size.
                stream.Write(BitConverter.GetBytes((bitDepth / 8 * totalSampleCount) + 36), 0, 4);

                // Format.
                stream.Write(Encoding.ASCII.GetBytes("WAVE"), 0, 4);

                // Sub-chunk 1.
                // Sub-chunk 1 ID.
                stream.Write(Encoding.ASCII.GetBytes("fmt "), 0, 4);

                // Sub-chunk 1 size.
                stream.Write(BitConverter.GetBytes(16), 0, 4);

                // Audio format (floating point (3) or PCM (1)). Any other format indicates compression.
                stream.Write(BitConverter.GetBytes((ushort)(isFloatingPoint ? 3 : 1)), 0, 2);

                // Channels.
                stream.Write(BitConverter.GetBytes(channelCount), 0, 2);

                // Sample rate.
                stream.Write(BitConverter.GetBytes(sampleRate), 0, 4);

                // Bytes rate.
                stream.Write(BitConverter.GetBytes(sampleRate * channelCount * (bitDepth / 8)), 0, 4);

                // Block align.
                stream.Write(BitConverter.GetBytes((ushort)channelCount * (bitDepth / 8)), 0, 2);

                // Bits per sample.
                stream.Write(BitConverter.GetBytes(bitDepth), 0, 2);

                // Sub-chunk 2.
                // Sub-chunk 2 ID.
                stream.Write(Encoding.ASCII.GetBytes("data"), 0, 4);

                // Sub-chunk 2 size.
                stream.Write(BitConverter.GetBytes((bitDepth / 8) * totalSampleCount), 0, 4);

                return stream.ToArray();
            }
        }
        public static float[] ToFloatArray(this short[] sample)
        {
            float[] output = new float[sample.Length];
            for(int i = 0; i < sample.Length; i ++)
            {
                // Dividing by 32768 maps -32768 to exactly -1 and 32767 to just under 1.
                output[i] = sample[i] / 32768.0f;
            }
            return output;
        }
        public static float ToFloat(this short sample)
        {
            return sample / 32768.0f;
        }
        public static short[] ToShortArray(this float[] sample)
        {
            short[] output = new short[sample.Length];
            for(int i = 0; i < sample.Length; i ++)
            {
                // The scaled value is clamped to the short range before the cast, which truncates
                // toward zero; 1.0 scales to 32768 and clamps to 32767, and -1.5 clamps to -32768.
                output[i] = (short)Math.Max(-32768.0f, Math.Min(32767.0f, 32768.0f * sample[i]));
            }
            return output;
        }
        public static short ToShort(this float sample)
        {
            // Same scaling and clamping as ToShortArray, for one sample.
            return (short)Math.Max(-32768.0f, Math.Min(32767.0f, 32768.0f * sample));
        }

    }
}
