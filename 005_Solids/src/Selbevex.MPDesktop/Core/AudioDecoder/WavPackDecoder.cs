/*
 * Decodes a WavPack file through the external XnaWavPack decoder. It splits the interleaved 16-bit
 * output into left and right byte buffers, in the same shape the WAV decoder produces.
 * `DecodeAudio` asks the library for every sample at once, then passes the flat buffer to
 * `GetAudioData`. That method deinterleaves it the same way as `WaveDecoder.GetWavData`, but with
 * no header to skip. `format_samples` separately packs integer samples into little-endian bytes at
 * 1 to 4 bytes per sample.
 */
using System.Collections.Generic;

using global::WavePackDecoder.XnaWavPack;

namespace selbevex.AudioDecoder
{
    public class WavePackDecoder : IAudioDecoder
    {
        public List<string> SupportedExtensions()
        {
            return new List<string> { "wv" };
        }

        public (byte[] leftBytes, byte[] rightBytes) DecodeAudio(byte[] rawData)
        {
            var gorf = new int[Defines.SAMPLE_BUFFER_SIZE];
            var outputSamples = new byte[4 * Defines.SAMPLE_BUFFER_SIZE];
            long samcnt = 0;
            var decoder = new global::WavePackDecoder.XnaWavPack.WavPackDecoder(rawData);
            // Sized at two bytes per sample per channel, so the decoder's output is expected as
            // 16-bit interleaved PCM. A stereo file of 1000 samples gets 4000 bytes.
            byte[] buffer = new byte[decoder.SampleCount * 2 * decoder.Channels];
            decoder.GetSamples(buffer, 0, decoder.SampleCount);

            var audioData = GetAudioData(buffer, decoder.Channels);

            return (audioData.LeftBytes, audioData.RightBytes);
        }

        /// <summary>
        /// `wav` is bare interleaved PCM, so the read offset starts at 0. Stereo with 4000 bytes
        /// gives 1000 frames, and frame n is read from offset 4n. Mono copies each sample into both
        /// outputs. A channel count other than 1 or 2 is read as if it were stereo, but the sample
        /// count is not halved.
        /// </summary>
        public static WavData GetAudioData(byte[] wav, int channels)
        {
            int start = 0;
            int chunk_len = wav.Length - start;//WHOLE WAV FILE

            int wav_len = (wav.Length - start) / 2;//LEN SAMPLES
            if (channels == 2) wav_len /= 2;       //SEPARATE L & R

            int size = 2 * channels;

            byte[] leftBytes = new byte[wav_len * 2];
            byte[] rightBytes = new byte[wav_len * 2];


            int baseindex = start;

            for (int n = 0; n < wav_len; n++)
            {
                int m = n * 2;

                // READ A "FRAME" FROM WAV DATA

                start = baseindex + m * channels;

                leftBytes[m] = wav[start];
                leftBytes[m + 1] = wav[start + 1];

                if (channels == 1)
                {
                    rightBytes[m] = wav[start];
                    rightBytes[m + 1] = wav[start + 1];
                }
                else
                {
                    rightBytes[m] = wav[start + 2];
                    rightBytes[m + 1] = wav[start + 3];
                }

            }

            return new WavData() { Channels = channels, Samples = wav_len, LeftBytes = leftBytes, RightBytes = rightBytes };
        }


        /// <summary>
        /// Writes `samcnt` samples from `src` as little-endian bytes, `bps` bytes each, into a new
        /// buffer of 4*SAMPLE_BUFFER_SIZE bytes. `samcnt*bps` must fit that size or the writes
        /// throw. Any other `bps` returns the buffer all zeros.
        /// </summary>
        internal static byte[] format_samples(int bps, int[] src, long samcnt)
        {
            int temp;
            int counter = 0;
            int sampleCounter = 0;
            var dst = new byte[4 * Defines.SAMPLE_BUFFER_SIZE];
            switch (bps)
            {
                // One-byte output is unsigned, so each signed sample is offset by 128: -128
                // becomes 0, 0 becomes 128 and 127 becomes 255. Here `counter` serves as both the
                // source and destination index, because each sample is one byte.
                case 1:
                    while (samcnt > 0)
                    {
                        dst[counter] = (byte)(0xff & (src[counter] + 128));
                        counter++;
                        samcnt--;
                    }
                    break;

                // Low byte first. For example, 0x1234 is written as 0x34 then 0x12.
                case 2:
                    while (samcnt > 0)
                    {
                        temp = src[sampleCounter];
                        dst[counter] = (byte)temp;
                        counter++;
                        dst[counter] = (byte)(temp >> 8);
                        counter++;
                        sampleCounter++;
                        samcnt--;
                    }
                    break;

                case 3:
                    while (samcnt > 0)
                    {
                        temp = src[sampleCounter];
                        dst[counter] = (byte)temp;
                        counter++;
                        dst[counter] = (byte)(temp >> 8);
                        counter++;
                        dst[counter] = (byte)(temp >> 16);
                        counter++;
                        sampleCounter++;
                        samcnt--;
                    }
                    break;

                // Uses the library's unsigned shift. Each cast keeps only the low eight bits, so
                // the four bytes are those of the 32-bit value, low byte first.
                case 4:
                    while (samcnt > 0)
                    {
                        temp = src[sampleCounter];
                        dst[counter] = (byte)temp;
                        counter++;
                        dst[counter] = (byte)SupportClass.URShift(temp, 8);
                        counter++;
                        dst[counter] = (byte)SupportClass.URShift(temp, 16);
                        counter++;
                        dst[counter] = (byte)SupportClass.URShift(temp, 24);
                        counter++;
                        sampleCounter++;
                        samcnt--;
                    }
                    break;
            }
            return dst;
        }

        /// <summary>
        /// A separate nested type with the same members as `WaveDecoder.WavData`. The two are not
        /// interchangeable.
        /// </summary>
        public class WavData
        {
            public int Channels { get; set; }
            public int Samples { get; set; }
            public byte[] LeftBytes { get; set; }
            public byte[] RightBytes { get; set; }
        }
    }
}
