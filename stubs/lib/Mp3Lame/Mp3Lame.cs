// Replacement for an MP3 encoder library (none served on NuGet encodes MP3 on Linux): the LAME encoder that
// AudioCore.ConvertPCMToMP3 calls, written from that caller. It hands on to Debian's libmp3lame.so.0 through
// P/Invoke (package libmp3lame0), so the file written is real MPEG Layer III with LAME's Info tag in front.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Mp3Lame
{
    internal static class Native
    {
        private const string Lame = "libmp3lame.so.0";

        [DllImport(Lame)] internal static extern IntPtr lame_init();
        [DllImport(Lame)] internal static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
        [DllImport(Lame)] internal static extern int lame_set_num_channels(IntPtr gfp, int channels);
        [DllImport(Lame)] internal static extern int lame_init_params(IntPtr gfp);
        [DllImport(Lame)] internal static extern int lame_encode_buffer_interleaved(IntPtr gfp, byte[] pcm, int samples, byte[] mp3buf, int size);
        [DllImport(Lame)] internal static extern int lame_encode_flush(IntPtr gfp, byte[] mp3buf, int size);
        [DllImport(Lame)] internal static extern nuint lame_get_lametag_frame(IntPtr gfp, byte[] buffer, nuint size);
        [DllImport(Lame)] internal static extern int lame_close(IntPtr gfp);
    }

    /// <summary>Encodes interleaved 16-bit PCM into an MP3 file (LAME's defaults: 128 kbit/s CBR).</summary>
    public class LameEncoder : IDisposable
    {
        private readonly IntPtr gfp;
        private readonly FileStream output;
        private byte[] mp3Buffer = new byte[7200];
        private readonly int channels;

        public LameEncoder(string fileName, int sampleRate, int channels)
        {
            this.channels = channels;
            gfp = Native.lame_init();
            Native.lame_set_in_samplerate(gfp, sampleRate);
            Native.lame_set_num_channels(gfp, channels);
            int ret = Native.lame_init_params(gfp);
            if (ret != 0)
                throw new InvalidOperationException("lame_init_params failed: " + ret);
            output = File.Create(fileName);
        }

        /// <summary>Encodes count bytes of little-endian interleaved 16-bit PCM.</summary>
        public void Write(byte[] pcm, int count)
        {
            int samples = count / (2 * channels);
            if (mp3Buffer.Length < samples * 5 / 4 + 7200)
                mp3Buffer = new byte[samples * 5 / 4 + 7200];
            int n = Native.lame_encode_buffer_interleaved(gfp, pcm, samples, mp3Buffer, mp3Buffer.Length);
            if (n < 0)
                throw new InvalidOperationException("lame_encode_buffer_interleaved failed: " + n);
            output.Write(mp3Buffer, 0, n);
        }

        /// <summary>Encodes what LAME still holds, writes the final Info tag over the first frame and closes the file.</summary>
        public void Dispose()
        {
            output.Write(mp3Buffer, 0, Native.lame_encode_flush(gfp, mp3Buffer, mp3Buffer.Length));
            int tag = (int)Native.lame_get_lametag_frame(gfp, mp3Buffer, (nuint)mp3Buffer.Length);
            output.Seek(0, SeekOrigin.Begin);
            output.Write(mp3Buffer, 0, tag);
            output.Dispose();
            Native.lame_close(gfp);
        }
    }
}
