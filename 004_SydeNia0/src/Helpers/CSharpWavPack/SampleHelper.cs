/*
 * Loads 16-bit PCM audio as raw bytes, either from isolated storage or from the XNA title
 * container, and converts it between bytes and short sample arrays. It also interleaves two mono
 * byte streams into stereo, resamples sample arrays, and time-stretches them. The two stretch
 * methods build an output of a requested length from source chunks taken at the same relative
 * position, and they crossfade the chunks where they overlap. Pitch shifting runs one of those
 * stretches and then resamples back to the input length. The static fields useFFT and cheapTS are
 * shared by the stretch methods; their FFT branches pass the length ratio to PitchShift on other
 * classes.
 */
using Microsoft.Xna.Framework;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using static System.Math;

namespace dorvezo.Helpers.CSharpWavPack
{
    public class SampleHelper
    {
        /// <summary>
        /// Interleaves 16-bit samples: left bytes i and i+1 go to t and t+1, and the matching right
        /// bytes go to t+2 and t+3. So left [a,b,c,d] with right [e,f,g,h] gives [a,b,e,f,c,d,g,h].
        /// Right must be at least as long as left, and left's length must be even, or indexing
        /// throws.
        /// </summary>
        public static byte[] StereoCombine(byte[] left, byte[] right)
        {
            byte[] total = new byte[left.Length * 2];
            int t = 0;

            for (int i = 0; i < left.Length; i += 2)
            {
                total[t] = left[i];
                total[t + 2] = right[i];
                total[t + 1] = left[i + 1];
                total[t + 3] = right[i + 1];
                t += 4;
            }
            return total;
        }

        /// <summary>
        /// The whole file becomes samples, including any header bytes. A failed load gives null,
        /// which ShortArrayFromByteArray passes through.
        /// </summary>
        public static short[] LoadWAV(string filename, IsolatedStorageFile IS)
        {
            return ByteConverter.ShortArrayFromByteArray(LoadPCMasByteArray(filename, true, IS));
        }

        public static byte[] LoadPCMasByteArray(string filename, bool WaveHeader, IsolatedStorageFile IS)
        {
            // Any exception while opening or reading, such as a missing file, is caught and
            // reported as null, so callers must check for null.
            try
            {
                using (Stream stream = IS.OpenFile(filename, FileMode.Open))
                {
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        return reader.ReadBytes((int)stream.Length);
                    }
                }

            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// useFFT selects the FFT branch of the short-array GetFitedData. cheapTS records whether
        /// the last FFT call produced output longer than its input.
        /// </summary>
        private static bool useFFT = false;
        private static bool cheapTS = false;

        /// <summary>
        /// Converts bytes to samples in machine byte order, calls the short overload (the int
        /// MixFractional widens to float), and converts the result back to bytes.
        /// </summary>
        public static byte[] GetFitedData(byte[] slice, int outputsize, int Window, int MixFractional)
        {
            return ByteConverter.ByteArrayFromShortArray(GetFitedData(ByteConverter.ShortArrayFromByteArray(slice), outputsize, Window, MixFractional));
        }

        public static short[] GetFitedData(short[] slice, int outputsize, int Window, float MixFractional)
        {
            int max = 0;
            // Overlap length: Window 4096 with MixFractional 2 gives 4096 / 2 / 2 = 1024 samples,
            // so Fin makes each fade step 1/1024.
            int mixin = (int)((float)Window / MixFractional / 2);
            double Playback = (double)slice.Length / outputsize / 4;

            if (useFFT)
            {
                // The pitch shift always runs on the shorter array: it comes after the stretch
                // when the output shrinks and before it when the output grows. SimpleStretch with
                // an int length picks the length overload.
                cheapTS = outputsize > slice.Length;

                if (cheapTS == false)
                {
                    short[] v1 = SimpleStretch(slice, outputsize);
                    float correction2 = (float)outputsize / slice.Length;
                    return PitchShifterHelpers.PitchShift(v1, correction2);

                }
                else
                {
                    float correction2 = (float)outputsize / slice.Length;
                    short[] v1 = PitchShifterHelpers.PitchShift(slice, correction2);
                    return SimpleStretch(v1, outputsize);
                }

            }
            else
            {

                // Equal lengths return the input array itself, not a copy.
                if (slice.Length == outputsize)
                {
                    return slice;
                }



                short[] Shard = new short[mixin];
                float Fin = (float)1 / mixin;
                float transitionIn = 1;
                float transitionINC = 0;
                float transitionInBlend = 1;
                float transitionIncBlend = 0;

                short[] section = new short[outputsize];

                double previous = 0;
                int next = 0;

                // Each step copies Window + mixin samples, so its last mixin samples overlap the
                // start of the next step, where the two are crossfaded.
                for (int current = 0; current < outputsize; current += Window)
                {
                    // The source start sits at the same relative position. For example, current
                    // 4096 in an 8192-sample output from 10000 samples gives next 5000. An odd
                    // index is rounded up to the next even one.
                    previous = ((double)current / outputsize);
                    next = (int)(slice.Length * previous);
                    next += next % 2;

                        
                    // The first step has nothing to blend with, so it copies directly, and the
                    // bounds checks stop at either array's end.
                    if (current == 0)
                    {
                            for (int i = 0; i < Window + mixin ; i++)
                            {
                                if (slice.Length > next + i && section.Length > current + i)
                                {
                                    section[current + i] = slice[next + i];
                                }
                            }
                       
                      
                    }
                    else
                    {
                        // The weights are updated after each sample is mixed. So the first sample
                        // of a step keeps the old output at full weight and takes none of the
                        // source.
                        if ((current + Window + mixin) < outputsize)
                            transitionIn = 1;

                        transitionINC = 0;
                        transitionInBlend = 1;
                        transitionIncBlend = 0;

                        for (int i = 0; i < Window + mixin; i++)
                        {
                            if (current + i < section.Length)
                            {
                                if (next + i < slice.Length)
                                {
                                    {
                                        // The mix is old output times the fade-out weight plus
                                        // source times the fade-in weight. Casting to short keeps
                                        // only the low 16 bits of a sum outside the short range.
                                        short p = (short)(((section[current + i])) * transitionInBlend);

                                        short C = (short)((((slice[next + i]))) * transitionIncBlend);

                                        short Comp = (short)(p + C);

                                        section[current + i] = Comp;

                                        if (Comp > max)
                                            max = Comp;

                                        if (-Comp > max)
                                            max = -Comp;
                                    }

                                    if (transitionIn > 0)
                                    {
                                        transitionIn -= Fin;
                                        if (transitionIn < 0) { transitionIn = 0; }

                                        // Both weights follow the curve 2x - x². At x = 0.5 each
                                        // weight is 0.75, so mid-fade the weights sum to 1.5.
                                        // After mixin samples the fade-out weight stays at 0 and
                                        // the fade-in weight stays at 1.
                                        transitionInBlend = -(transitionIn) * (transitionIn) + (2) * (transitionIn);

                                        if (transitionInBlend < 0) { transitionInBlend = 0; }

                                        if (transitionInBlend > 1) { transitionInBlend = 1; }
                                    }

                                    if (transitionINC < 1)
                                    {
                                        transitionINC += Fin;

                                        if (transitionINC > 1) { transitionINC = 1; }

                                        transitionIncBlend = -(transitionINC) * (transitionINC) + (2) * (transitionINC);

                                        if (transitionIncBlend > 1) { transitionIncBlend = 1; }
                                        if (transitionIncBlend < 0) { transitionIncBlend = 0; }
                                    }
                                }
                            }
                        }
                    }

                    if (current + Window <= section.Length)
                        Buffer.BlockCopy(section, (current + Window - mixin) * 2, Shard, 0, mixin * 2);
                }

                return section;
            }
        }

        /// <summary>
        /// Behaves like GetFitedData, except that the useFFT parameter hides the static field. The
        /// elapsed time of either path is written to debug output.
        /// </summary>
        public static short[] GetFitedDataNew(short[] slice, int outputsize, int Windows, float MixFractional, bool useFFT, bool normalize)
        {
            DateTime n = DateTime.Now;

            if (useFFT)
            {
                cheapTS = outputsize > slice.Length;

                if (cheapTS)
                {
                    short[] v1 = SimpleStretch(slice, outputsize);
                    float correction2 = (float)outputsize / slice.Length;
                    short[] shifted = PitchShifterInternal.PitchShift(v1, correction2);
                    Debug.WriteLine((DateTime.Now - n).TotalMilliseconds + "ms to TS with FFT");
                    return shifted;
                }
                else
                {
                    float correction2 = (float)outputsize / slice.Length;
                    short[] v1 = PitchShifterInternal.PitchShift(slice, correction2);
                    short[] stretched = SimpleStretch(v1, outputsize);
                    Debug.WriteLine((DateTime.Now - n).TotalMilliseconds + "ms to TS with FFT");
                    return stretched;
                }
            }
            else
            {
                int max = 0;
                int mixin = slice.Length / Windows;
                int mixin2 = (int)(mixin * MixFractional);

                if (mixin2 > mixin)
                {
                    mixin2 = mixin;
                }

                double Playback = (double)slice.Length / outputsize / 4;

                if (slice.Length == outputsize)
                {
                    return slice;
                }

                // Holds three back-to-back copies of slice, so reads past its end continue from
                // its start. BlockCopy counts bytes, hence the factor 2 on every offset and
                // length.
                short[] buffer = new short[slice.Length * 3];
                Buffer.BlockCopy(slice, 0, buffer, 0, slice.Length * 2);
                Buffer.BlockCopy(slice, 0, buffer, slice.Length * 2, slice.Length * 2);
                Buffer.BlockCopy(slice, 0, buffer, slice.Length * 4, slice.Length * 2);

                short[] final = new short[outputsize];

                Playback = (slice.Length / (double)outputsize);

                // The Windows argument is replaced by a count chosen from the length ratio. For
                // example, 44100 samples stretched to 100000 give a ratio of 0.441, so 256 windows
                // and split = 390.
                Windows = 128;
                if (Playback < 0.5) Windows = 256;
                if (Playback < 0.25) Windows = 512;
                if (Playback > 1.5) Windows = 96;
                if (Playback > 2) Windows = 64;

                int windows = Windows;
                int split = (int)(outputsize / windows);

                // Only even window numbers run, and each places one split-long chunk at baseIndex.
                // Chunks sit about 2 * split apart, so one chunk's fade-out meets the next chunk's
                // fade-in. In the example, window 2 has baseIndex 781 and fades in over 391–780,
                // while window 0 fades out over 390–779.
                for (int window = 0; window <= windows; window += 2)
                {
                    float Progress = (float)window / windows;

                    int baseIndex = (int)(final.Length * Progress);
                    int index2 = (int)(baseIndex - split);
                    int index3 = (int)(baseIndex + split * 2);

                    int true2index = (int)(slice.Length * Progress);

                    for (int windowindex = 0; windowindex < split; windowindex++)
                    {
                        // Output positions at or below zero are skipped, and source positions at
                        // or below zero contribute silence. The fade-in weight O rises linearly
                        // from 0.
                        if (index2 + windowindex > 0)
                        {
                            float O = (float)windowindex / split;
                            int buf = 0;
                            if (true2index - split + windowindex > 0)
                            {
                                buf = buffer[slice.Length + true2index - split + windowindex];
                            }
                            final[index2 + windowindex] = (short)(final[index2 + windowindex] + ((buf) * O));
                        }
                    }

                    // This loop stops at slice's end. When Progress is 1, nothing is copied and
                    // only the fade-in runs.
                    for (int windowindex = 0; windowindex < split && true2index + windowindex < slice.Length; windowindex++)
                    {
                        int buf = (int)(slice[true2index + windowindex]);
                        final[baseIndex + windowindex] = (short)(buf);
                    }
                    // The fade-out is written only when baseIndex + 2 * split lies inside the
                    // output.
                    if (index3 < final.Length)
                    {
                        for (int windowindex = 0; windowindex < split; windowindex++)
                        {
                            float O = (float)windowindex / split;
                            int buf = 0;
                            if (true2index + split + windowindex < buffer.Length)
                            {
                                buf = buffer[true2index + split + windowindex];
                            }
                            final[baseIndex + split + windowindex] = (short)(final[baseIndex + split + windowindex] + ((buf) * (1 - O)));
                        }
                    }
                }
                Debug.WriteLine((DateTime.Now - n).TotalMilliseconds + "ms to TS with MNTS V2");
                return final;
            }
        }


        #region enhanced

        /// <summary>
        /// Resamples to the nearest sample. For notes = 12, toM is about 2: with up true, 1000
        /// samples become 500 (output[i] = input[2i]); with up false, they become about 2000.
        /// </summary>
        public static short[] SimpleStretch(short[] input, int notes, bool up)
        {
            double toM = Pow(1.0594631433486938, notes);
            int DestLength = 0;
            if (up == true)
            {
                DestLength = (int)(input.Length / toM);
            }
            else
            {
                DestLength = (int)(input.Length * toM);
            }

            short[] output = new short[DestLength];

            for (int index = 0; index < DestLength; index++)
            {
                double progress = ((double)index / DestLength);
                int refindex = (int)(progress * input.Length);
                output[index] = input[refindex];
            }
            return output;
        }

        /// <summary>
        /// GetFitedData changes the length, then SimpleStretch resamples back to input.Length. For
        /// example, with notes = 12 and up true, 1000 samples go to about 2000 and then back to
        /// 1000.
        /// </summary>
        public static short[] PitchShift(short[] input, int notes, bool up)
        {
            double toM = Pow(1.0594631433486938, notes);
            int DestLength = 0;
            if (up == false)
            {
                DestLength = (int)(input.Length / toM);
            }
            else
            {
                DestLength = (int)(input.Length * toM);
            }

            short[] piple1 = GetFitedData(input, DestLength, 4096, 2);
            return (SimpleStretch(piple1, input.Length));

        }

        /// <summary>
        /// DestLength is truncated, so Ratio 0.5 on 1001 samples gives 500; a result of 0 gives an
        /// empty array.
        /// </summary>
        public static short[] SimpleStretch(short[] input, double Ratio)
        {
            int DestLength = (int)(input.Length * Ratio);
            short[] output = new short[DestLength];
            for (int index = 0; index < DestLength; index++)
            {
                double progress = ((double)index / DestLength);
                int refindex = (int)(progress * input.Length);
                output[index] = input[refindex];
            }

            return output;
        }

        /// <summary>
        /// refindex stays below input.Length because progress is below 1. An empty input with a
        /// positive DestLength throws.
        /// </summary>
        public static short[] SimpleStretch(short[] input, int DestLength)
        {
            short[] output = new short[DestLength];
            for (int index = 0; index < DestLength; index++)
            {
                double progress = ((double)index / DestLength);
                int refindex = (int)(progress * input.Length);
                output[index] = input[refindex];
            }

            return output;
        }


            #endregion enhanced

            // Expects PCM 16 Bit in a file
            public static short[] LoadPCM(string filename)
        {
            // Reads from the title container's content folder; unlike the isolated-storage loader,
            // failures propagate as exceptions.
            return ByteConverter.ShortArrayFromByteArray(LoadPCMasByteArray(filename));
        }

        public static byte[] LoadPCMasByteArray(string filename)
        {
            using (Stream stream = TitleContainer.OpenStream("content\\" + filename))
            {
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    return reader.ReadBytes((int)stream.Length);
                }
            }
        }

        /// <summary>
        /// The array methods copy raw memory. ToShort and FromShort put byte1 as the low byte on
        /// little-endian machines.
        /// </summary>
        public class ByteConverter
        {
            // Converts two bytes to one short
            public static short ToShort(short byte1, short byte2)
            {
                // For example, on little-endian, byte1 0x34 and byte2 0x12 give 0x1234.
                if (BitConverter.IsLittleEndian)
                    return (short)((byte2 << 8) + byte1);
                else
                    return (short)((byte1 << 8) + byte2);
            }

            // Converts short to two bytes
            public static void FromShort(short number, out byte byte1, out byte byte2)
            {
                if (BitConverter.IsLittleEndian)
                {
                    byte2 = (byte)(number >> 8);
                    byte1 = (byte)(number & 0xFF);
                }
                else
                {
                    byte1 = (byte)(number >> 8);
                    byte2 = (byte)(number & 0xFF);
                }
            }

            // Converts an array of bytes into an array of shorts.
            public static short[] ShortArrayFromByteArray(byte[] inp)
            {
                if (inp == null) return null;
                short[] output = new short[inp.Length / 2];
                // An odd byte count does not fit the output, so BlockCopy throws
                // ArgumentException.
                Buffer.BlockCopy(inp, 0, output, 0, inp.Length);

                return output;
            }

            // Converts an array of shorts into an array of bytes
            public static byte[] ByteArrayFromShortArray(short[] inp)
            {
                // A null input throws here, unlike the null pass-through of
                // ShortArrayFromByteArray.
                byte[] output = new byte[inp.Length * 2];

                Buffer.BlockCopy(inp, 0, output, 0, inp.Length * 2);
                return output;
            }
        }
    }
}
