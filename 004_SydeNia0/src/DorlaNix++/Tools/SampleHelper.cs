/*
 * Loads 16-bit PCM either from isolated storage, where a 44-byte header is dropped, or from title
 * content, and reinterprets the bytes as shorts through ByteConverter. GetFitedData resizes a
 * sample array by copying windows of input taken at proportional positions, crossfading each
 * window into the previous one and then scaling the result to full 16-bit range. SimpleStretch
 * resizes by picking the nearest lower input sample. The byte-to-short copies use host memory
 * order, so samples are read as little-endian on little-endian hosts.
 */
using Microsoft.Xna.Framework;
using System;
using System.IO;
using System.IO.IsolatedStorage;

namespace selbevex
{
    public class OldSampleHelper
    {
        /// <summary>
        /// Reads the file, drops the header and reinterprets the remaining bytes as 16-bit samples.
        /// </summary>
        public static short[] LoadWAV(string filename, IsolatedStorageFile IS)
        {
            return ByteConverter.ShortArrayFromByteArray(LoadPCMasByteArray(filename, true, IS));
        }
        public static byte[] LoadPCMasByteArray(string filename, bool WaveHeader, IsolatedStorageFile IS)
        {
            using (Stream s = IS.OpenFile(filename, FileMode.Open))
            {
                using (BinaryReader reader = new BinaryReader(s))
                {
                    byte[] bytes = reader.ReadBytes((int)s.Length);
                    if (WaveHeader)
                    {
                        // Skips the fixed 44-byte header of a canonical WAV file. A file shorter
                        // than 44 bytes gives a negative length and throws.
                        byte[] newbytes = new byte[bytes.Length - 44];
                        Buffer.BlockCopy(bytes, 44, newbytes, 0, newbytes.Length);
                        bytes = newbytes;
                    }
                    return bytes;
                }
            }
        }
        /// <summary>
        /// Byte-level wrapper around the short overload: converts to samples, fits them, and
        /// converts back. It requires an even byte count.
        /// </summary>
        public static byte[] GetFitedData(byte[] slice, int outputsize, int Window, int MixFractional)
        {
            return ByteConverter.ByteArrayFromShortArray(GetFitedData(ByteConverter.ShortArrayFromByteArray(slice), outputsize, Window, MixFractional));
        }

        /// <summary>
        /// Window is the output step and Window / MixFractional is the overlap. For example, with
        /// slice 1000, outputsize 2000, Window 400 and MixFractional 4, the overlap is 100, passes
        /// start at 0, 400, 800 and so on, and each pass writes up to 500 samples.
        /// </summary>
        public static short[] GetFitedData(short[] slice, int outputsize, int Window, int MixFractional)
        {
            int MaxAmp = 0;

            int newWindow = Window;
            // Integer division, so a MixFractional of 0 throws.
            int newWindowHalf = newWindow / MixFractional;
            double Ratio = (double)slice.Length / (double)(outputsize);
            // Equal lengths return the same array instance, not a copy.
            if (slice.Length == outputsize) return slice;

            short[] LastHalfData = new short[newWindowHalf];

            //Für fade-funktion beim überblenden der slices winwondHalf
            float Inc = 1.0f / (newWindowHalf);
            // AmpL1 and AmpL2 are linear ramps for the outgoing and incoming signal; fadeEQL1 and
            // fadeEQL2 are their shaped gains.
            float AmpL1 = 1;
            float AmpL2 = 0f;
            float fadeEQL1 = 1;
            float fadeEQL2 = 0;

            // Mixed values accumulate as ints until the final scaling pass.
            int[] Out_AddData = new int[outputsize];
            short[] outputArray = new short[outputsize];
            double Cosa2 = 0;

            int srcIndex = 0;
            // Each pass writes Window plus the overlap, so its tail lies under the start of the
            // next pass, where it is faded out.
            for (int i = 0; i < outputsize; i += newWindow) //stellt den endloseffekt her
            {
                Cosa2 = (double)i / (double)(outputsize); //Position im input 0-1.0
                // Source start scales with the output position: i = 400 of 2000 in a 1000-sample
                // slice gives 200.
                srcIndex = (int)(slice.Length * Cosa2);
                // Rounds an odd index up to even, so 201 becomes 202.
                srcIndex += (srcIndex % 2); //ist eigentlich unnötig

                // The first window has nothing earlier to blend with, so it is copied straight in.
                if (i == 0)
                {
                    for (int x = 0; x < newWindow + newWindowHalf; x++)
                    {
                        // Samples past either array's end are skipped, so the last window may be
                        // short and unwritten output stays 0.
                        if (!((i + x) < Out_AddData.Length)) continue;
                        if (!((srcIndex + x) < slice.Length)) continue;
                        Out_AddData[(i + x)] = slice[srcIndex + x]; //erste Daten um Ausgabearray 
                        // MaxAmp keeps the largest absolute value for normalization.
                        if (Out_AddData[(i + x)] > MaxAmp) MaxAmp = Out_AddData[(i + x)];
                        if (-Out_AddData[(i + x)] > MaxAmp) MaxAmp = -Out_AddData[(i + x)]; //positiveAmp
                    }
                }
                else
                {
                    // Each window restarts with the existing output at full weight and the new
                    // data silent.
                    AmpL1 = 1.0f; AmpL2 = 0f; fadeEQL1 = 1.0f; fadeEQL2 = 0f;
                    // The ramps reach their ends after overlap samples, since Inc = 1 / overlap;
                    // from then on the new data fully replaces the old.
                    for (int x = 0; x < (newWindow + newWindowHalf); x++) //läuft durch die überlappenden bereiche
                    {
                        if (!((i + x) < Out_AddData.Length)) continue;
                        if (!((srcIndex + x) < slice.Length)) continue;

                        {
                            // Gains are updated after the mix, so the first overlapped sample
                            // keeps the old value unchanged.
                            float aaa = (short)(Out_AddData[(i + x)] * fadeEQL1);
                            float bbb = (short)(slice[(srcIndex + x)] * fadeEQL2);
                            int mixedData = (int)(aaa + bbb);

                            Out_AddData[(i + x)] = mixedData;

                            if (mixedData > MaxAmp) MaxAmp = mixedData;
                            if (-mixedData > MaxAmp) MaxAmp = -mixedData; //positiveAmp
                        }
                        if (AmpL1 > 0)
                        {
                            AmpL1 -= Inc;
                            if (AmpL1 < 0) AmpL1 = 0;
                            // The gain follows 2a - a², so a = 0.5 gives 0.75 and the fade stays
                            // above a straight line.
                            fadeEQL1 = (-(AmpL1 * AmpL1) + (2.0f * AmpL1));
                            if (fadeEQL1 < 0) fadeEQL1 = 0; if (fadeEQL1 > 1) fadeEQL1 = 1;
                        }

                        if (AmpL2 < 1.0f)
                        {
                            // Incoming ramp mirrors the outgoing one, rising to 1 and clamped
                            // there.
                            AmpL2 += Inc;
                            if (AmpL2 > 1) AmpL2 = 1;
                            fadeEQL2 = (-(AmpL2 * AmpL2) + (2.0f * AmpL2));
                            if (fadeEQL2 > 1) fadeEQL2 = 1;
                            if (fadeEQL2 < 0) fadeEQL2 = 0;
                        }
                    }
                }
                if (i < Out_AddData.Length - newWindow)
                {
                    //gibt am ende die letzte Hälfte der Mischung als erste Data aus
                    Buffer.BlockCopy(Out_AddData, (i + newWindow) - newWindowHalf, LastHalfData, 0, newWindowHalf * 2);
                }
            }

            // Scales so the peak reaches Int16.MaxValue: a peak of 16383 gives a factor of about
            // 2.
            float RatioMixToMax = (float)Int16.MaxValue / MaxAmp;
            for (int i = 0; i < Out_AddData.Length; i++)
            {
                // Casting to short truncates toward zero.
                outputArray[i] = (short)(Out_AddData[i] * RatioMixToMax);
            }
            return outputArray;
        }
        /// <summary>
        /// Nearest-lower-sample resize: input 4 to DestLength 8 reads indexes 0, 0, 1, 1, 2, 2, 3,
        /// 3. The index stays below input.Length, but an empty input with DestLength above 0
        /// throws.
        /// </summary>
        public static short[] SimpleStretch(short[] input, int DestLength)
        {
            short[] Output = new short[DestLength];

            for (int i = 0; i < DestLength; i++)
            {
                double Index = (double)i / (double)DestLength;
                int index = (int)(Index * input.Length); //position im input

                Output[i] = input[index];
            }
            return Output;
        }
        public static short[] SimpleStretch(short[] input, double Ratio)
        {
            // Length is truncated, so 10 samples at ratio 1.5 give 15.
            int NewLength = (int)(input.Length * Ratio);
            short[] Output = new short[NewLength];

            for (int i = 0; i < NewLength; i++)
            {
                double Index = (double)i / (double)NewLength;
                int index = (int)(Index * input.Length); //position im input
                if (Ratio > 1.0)
                {
                    Output[i] = input[index];
                }
                else //Verkürzung / Langsammer
                {
                    Output[i] = input[index];
                }
            }
            return Output;
        }
        /// <summary>
        /// Loads a whole content file as samples, with no header removed.
        /// </summary>
        public static short[] LoadPCM(string filename)
        {
            return ByteConverter.ShortArrayFromByteArray(LoadPCMasByteArray(filename));
        }
        public static byte[] LoadPCMasByteArray(string filename)
        {
            // Path is taken relative to the title container's content folder.
            using (Stream s = TitleContainer.OpenStream("content\\" + filename))
            {
                using (BinaryReader reader = new BinaryReader(s))
                {
                    byte[] bytes = reader.ReadBytes((int)s.Length);
                    return bytes;
                }
            }
        }

        public class ByteConverter
        {
            /// <summary>
            /// On little-endian hosts byte1 is the low byte: 0x34 and 0x12 give 0x1234. The inputs
            /// are not masked to 8 bits.
            /// </summary>
            public static short ToShort(short byte1, short byte2)
            {
                if (BitConverter.IsLittleEndian)
                {
                    return (short)((byte2 << 8) + byte1);
                }
                else
                {
                    return (short)((byte1 << 8) + byte2);
                }
            }
            /// <summary>
            /// Inverse of ToShort: on little-endian hosts, 0x1234 gives byte1 0x34 and byte2 0x12.
            /// </summary>
            public static void FromShort(short number, out byte byte1, out byte byte2)
            {
                if (BitConverter.IsLittleEndian)
                {
                    byte2 = (byte)(number >> 8);
                    byte1 = (byte)(number & 0xff);
                }
                else
                {
                    byte1 = (byte)(number >> 8);
                    byte2 = (byte)(number & 0xff);
                }
            }
            /// <summary>
            /// Reinterprets raw memory with no byte swapping and expects an even byte count.
            /// </summary>
            public static short[] ShortArrayFromByteArray(byte[] inp)
            {
                short[] Output = new short[(inp.Length / 2)];
                Buffer.BlockCopy(inp, 0, Output, 0, inp.Length);
                return Output;
            }
            public static byte[] ByteArrayFromShortArray(short[] inp)
            {
                // Each short takes two bytes, copied in host order.
                byte[] Output = new byte[(inp.Length * 2)];
                Buffer.BlockCopy(inp, 0, Output, 0, inp.Length * 2);
                return Output;
            }

            public static void ByteSwithInArray(ref byte[] Switch)
            {
            }
            public static byte[] ByteSwithInArray(byte[] Switch)
            {
                return Switch;
            }
        }
    }
}
