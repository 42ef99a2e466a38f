// Replacement for the "WavePackDecoder.XnaWavPack" WavPack decoder (not on NuGet): the members that
// 005_Solids/src/Selbevex.MPDesktop/Core/AudioDecoder/WavPackDecoder.cs calls, written from that caller.
// Decoding hands on to Debian's libwavpack.so.1 (package libwavpack1) through P/Invoke, reading the .wv
// bytes from memory through a WavpackStreamReader.
using System;
using System.Runtime.InteropServices;

namespace WavePackDecoder.XnaWavPack
{
    public static class Defines
    {
        /// <summary>Samples per block the format routines work on.</summary>
        public const int SAMPLE_BUFFER_SIZE = 256;
    }

    public static class SupportClass
    {
        /// <summary>Unsigned (logical) right shift of an int.</summary>
        public static int URShift(int number, int bits) => (int)((uint)number >> bits);
    }

    /// <summary>Decodes a whole WavPack file held in memory to 16-bit PCM.</summary>
    public class WavPackDecoder
    {
        private const string Lib = "libwavpack.so.1";
        private const int MODE_FLOAT = 0x8;

        private readonly int[] samples;
        private readonly int bytesPerSample;
        private readonly bool isFloat;
        private int position;

        /// <summary>Number of sample frames (per channel).</summary>
        public int SampleCount { get; }

        public int Channels { get; }

        public int SampleRate { get; }

        public unsafe WavPackDecoder(byte[] data)
        {
            var source = new MemorySource { Data = data };
            GCHandle handle = GCHandle.Alloc(source);
            var reader = (WavpackStreamReader*)Marshal.AllocHGlobal(sizeof(WavpackStreamReader));
            IntPtr error = Marshal.AllocHGlobal(256);
            try
            {
                reader->read_bytes = &ReadBytes;
                reader->get_pos = &GetPos;
                reader->set_pos_abs = &SetPosAbs;
                reader->set_pos_rel = &SetPosRel;
                reader->push_back_byte = &PushBackByte;
                reader->get_length = &GetLength;
                reader->can_seek = &CanSeek;
                reader->write_bytes = &WriteBytes;

                IntPtr context = WavpackOpenFileInputEx((IntPtr)reader, GCHandle.ToIntPtr(handle), IntPtr.Zero, error, 0, 0);
                if (context == IntPtr.Zero)
                    throw new InvalidOperationException("WavPack: " + Marshal.PtrToStringAnsi(error));
                try
                {
                    Channels = WavpackGetNumChannels(context);
                    SampleRate = (int)WavpackGetSampleRate(context);
                    bytesPerSample = WavpackGetBytesPerSample(context);
                    isFloat = (WavpackGetMode(context) & MODE_FLOAT) != 0;
                    uint total = WavpackGetNumSamples(context);

                    var decoded = new int[(total == uint.MaxValue ? 0 : total) * Channels];
                    int frames = 0;
                    var chunk = new int[Defines.SAMPLE_BUFFER_SIZE * Channels];
                    fixed (int* chunkPtr = chunk)
                    {
                        while (true)
                        {
                            int got = (int)WavpackUnpackSamples(context, chunkPtr, Defines.SAMPLE_BUFFER_SIZE);
                            if (got == 0)
                                break;
                            if ((frames + got) * Channels > decoded.Length)
                                Array.Resize(ref decoded, Math.Max((frames + got) * Channels, decoded.Length * 2));
                            Array.Copy(chunk, 0, decoded, frames * Channels, got * Channels);
                            frames += got;
                        }
                    }

                    samples = decoded;
                    SampleCount = frames;
                }
                finally
                {
                    WavpackCloseFile(context);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(error);
                Marshal.FreeHGlobal((IntPtr)reader);
                handle.Free();
            }
        }

        /// <summary>
        /// Writes up to <paramref name="count"/> frames as 16-bit little-endian interleaved PCM into
        /// <paramref name="buffer"/> from byte <paramref name="offset"/>; returns the frames written.
        /// </summary>
        public int GetSamples(byte[] buffer, int offset, int count)
        {
            int frames = Math.Min(count, SampleCount - position);
            if (frames <= 0)
                return 0;
            int o = offset;
            for (int i = position * Channels; i < (position + frames) * Channels; i++)
            {
                short value = To16Bit(samples[i]);
                buffer[o++] = (byte)value;
                buffer[o++] = (byte)(value >> 8);
            }
            position += frames;
            return frames;
        }

        private short To16Bit(int sample)
        {
            if (isFloat)
            {
                float f = BitConverter.Int32BitsToSingle(sample) * 32767f;
                return (short)Math.Clamp(f, short.MinValue, short.MaxValue);
            }
            switch (bytesPerSample)
            {
                case 1: return (short)(sample << 8);
                case 2: return (short)sample;
                case 3: return (short)(sample >> 8);
                default: return (short)(sample >> 16);
            }
        }

        private sealed class MemorySource
        {
            public byte[] Data;
            public int Position;
        }

        private static MemorySource Source(IntPtr id) => (MemorySource)GCHandle.FromIntPtr(id).Target;

        [StructLayout(LayoutKind.Sequential)]
        private unsafe struct WavpackStreamReader
        {
            public delegate* unmanaged<IntPtr, IntPtr, int, int> read_bytes;
            public delegate* unmanaged<IntPtr, uint> get_pos;
            public delegate* unmanaged<IntPtr, uint, int> set_pos_abs;
            public delegate* unmanaged<IntPtr, int, int, int> set_pos_rel;
            public delegate* unmanaged<IntPtr, int, int> push_back_byte;
            public delegate* unmanaged<IntPtr, uint> get_length;
            public delegate* unmanaged<IntPtr, int> can_seek;
            public delegate* unmanaged<IntPtr, IntPtr, int, int> write_bytes;
        }

        [UnmanagedCallersOnly]
        private static int ReadBytes(IntPtr id, IntPtr data, int count)
        {
            var s = Source(id);
            int n = Math.Min(count, s.Data.Length - s.Position);
            if (n <= 0)
                return 0;
            Marshal.Copy(s.Data, s.Position, data, n);
            s.Position += n;
            return n;
        }

        [UnmanagedCallersOnly]
        private static uint GetPos(IntPtr id) => (uint)Source(id).Position;

        [UnmanagedCallersOnly]
        private static int SetPosAbs(IntPtr id, uint pos)
        {
            var s = Source(id);
            if (pos > s.Data.Length)
                return -1;
            s.Position = (int)pos;
            return 0;
        }

        [UnmanagedCallersOnly]
        private static int SetPosRel(IntPtr id, int delta, int mode)
        {
            var s = Source(id);
            long target = mode switch
            {
                0 => delta,                       // SEEK_SET
                1 => s.Position + (long)delta,    // SEEK_CUR
                _ => s.Data.Length + (long)delta  // SEEK_END
            };
            if (target < 0 || target > s.Data.Length)
                return -1;
            s.Position = (int)target;
            return 0;
        }

        [UnmanagedCallersOnly]
        private static int PushBackByte(IntPtr id, int c)
        {
            var s = Source(id);
            if (s.Position > 0)
                s.Position--;
            return c;
        }

        [UnmanagedCallersOnly]
        private static uint GetLength(IntPtr id) => (uint)Source(id).Data.Length;

        [UnmanagedCallersOnly]
        private static int CanSeek(IntPtr id) => 1;

        [UnmanagedCallersOnly]
        private static int WriteBytes(IntPtr id, IntPtr data, int count) => 0;

        [DllImport(Lib)] private static extern IntPtr WavpackOpenFileInputEx(IntPtr reader, IntPtr wv_id, IntPtr wvc_id, IntPtr error, int flags, int norm_offset);
        [DllImport(Lib)] private static extern uint WavpackGetNumSamples(IntPtr wpc);
        [DllImport(Lib)] private static extern int WavpackGetNumChannels(IntPtr wpc);
        [DllImport(Lib)] private static extern uint WavpackGetSampleRate(IntPtr wpc);
        [DllImport(Lib)] private static extern int WavpackGetBytesPerSample(IntPtr wpc);
        [DllImport(Lib)] private static extern int WavpackGetMode(IntPtr wpc);
        [DllImport(Lib)] private static extern unsafe uint WavpackUnpackSamples(IntPtr wpc, int* buffer, uint samples);
        [DllImport(Lib)] private static extern IntPtr WavpackCloseFile(IntPtr wpc);
    }
}
