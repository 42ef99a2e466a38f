/*
 * Converts 16-bit PCM audio between byte and short arrays, interleaves two mono byte buffers into
 * one stereo buffer, reads a whole file from isolated storage, and resizes sample arrays. The
 * nearest-index stretch works on its own, while the pitch-shift and fit methods pass the work to
 * the pitch engine on the shared GameShortCut.MasterSong, so that song must already be set up
 * before they are called.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using static selbevex.SelbevexCoreGame;

namespace selbevex.Helpers.CSharpWavPack
{
    public class SampleHelper
    {
        /// <summary>
        /// Each input is read as 2-byte samples, and each output frame holds the left sample's two
        /// bytes followed by the right sample's two bytes; for example, left [L0,L1] and right
        /// [R0,R1] give [L0,L1,R0,R1]. Left must have an even length, and right must be at least as
        /// long as left.
        /// </summary>
        public static byte[] StereoCombine(byte[] left, byte[] right)
        {
            var result = new byte[left.Length * 2];
            int k = 0;
            for (int i = 0; i < left.Length; i += 2)
            {
                result[k] = left[i];
                result[k + 2] = right[i];
                result[k + 1] = left[i + 1];
                result[k + 3] = right[i + 1];
                k += 4;
            }
            return result;
        }

        /// <summary>
        /// Returns the file's whole content as raw bytes. Any exception while opening or reading
        /// gives null instead of being thrown, so callers must check for null.
        /// </summary>
        public static byte[] LoadPCMasByteArray(string filename, bool WaveHeader, IsolatedStorageFile IS)
        {
            try
            {
                using (var s = IS.OpenFile(filename, FileMode.Open))
                {
                    using (BinaryReader rd = new BinaryReader(s))
                    {
                        return rd.ReadBytes((int) s.Length);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        #region "Sample Processing"

        public static short[] PitchSfiterNGPreTs(short[] input, float pitchratio)
        {
            var c = GameShortCut.MasterSong.PitchEngine;
            return c.PitchShift(input, pitchratio);
        }

        public static short[] GetFitedDataNew(short[] slice, int outputsize)
        {
            var pe = GameShortCut.MasterSong.PitchEngine;
            return pe.Stretch(slice, outputsize);
        }

        /// <summary>
        /// Nearest-index resampling, with no interpolation between samples. With input length 4 and
        /// DestLength 8, i=3 gives t=0.375 and w=1. Because t stays below 1, w never reaches
        /// input.Length, but an empty input with a positive DestLength would throw.
        /// </summary>
        public static short[] SimpleStretch(short[] input, int DestLength)
        {
            var output = new short[DestLength];

            for (var i = 0; i < DestLength; i++)
            {
                var t = (double) i / DestLength;
                var w = (int) (t * input.Length);
                output[i] = input[w];
            }

            return output;
        }
        #endregion
        public class ByteConverter
        {
            /// <summary>
            /// On little-endian platforms, byte2 is the high byte: byte1=0x34 and byte2=0x12 give
            /// 0x1234. FromShort does the reverse split.
            /// </summary>
            public static short ToShort(short byte1, short byte2)
            {
                if (BitConverter.IsLittleEndian)
                    return (short) ((byte2 << 8) + byte1);
                else
                    return (short) ((byte1 << 8) + byte2);
            }

            public static void FromShort(short number, out byte byte1, out byte byte2)
            {
                if (BitConverter.IsLittleEndian)
                {
                    byte2 = (byte) (number >> 8);
                    byte1 = (byte) (number & 255);
                }
                else
                {
                    byte1 = (byte) (number >> 8);
                    byte2 = (byte) (number & 255);
                }
            }

            public static short[] ShortArrayFromByteArray(byte[] inp)
            {
                if (inp == null) return null;
                // Buffer.BlockCopy copies the raw bytes, so samples come out in the platform's
                // native byte order, with no swapping.
                short[] b = new short[inp.Length / 2];
                Buffer.BlockCopy(inp, 0, b, 0, inp.Length);
                return b;
            }

            public static byte[] ByteArrayFromShortArray(short[] inp)
            {
                byte[] buff = new byte[inp.Length * 2];
                Buffer.BlockCopy(inp, 0, buff, 0, inp.Length * 2);
                return buff;
            }
        }
    }
}
