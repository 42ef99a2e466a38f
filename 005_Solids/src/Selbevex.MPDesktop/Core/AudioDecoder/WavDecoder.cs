/*
 * Splits a 16-bit PCM WAV file into separate left and right sample byte buffers that other code
 * can play. `DecodeAudio` hands the whole file to `GetWavData`. `GetWavData` walks the RIFF chunks
 * to find the sample data, then copies each frame's two-byte samples into the two output arrays. A
 * mono file yields two identical buffers.
 */
using System.Collections.Generic;

namespace selbevex.AudioDecoder
{
    public class WaveDecoder : IAudioDecoder
    {
        public List<string> SupportedExtensions()
        {
            return new List<string> { "wav" };
        }

        /// <summary>
        /// Given raw file data, return the left and right
        /// channel sample buffers
        /// </summary>
        public (byte[] leftBytes, byte[] rightBytes) DecodeAudio(byte[] rawData)
        {
            var data = GetWavData(rawData);

            return (data.LeftBytes, data.RightBytes);
        }

        /// <summary>
        /// Reads only the low byte of the channel count at header offset 22. This assumes the fmt
        /// chunk sits in its canonical place, and it treats every sample as two bytes long.
        /// </summary>
        public static WavData GetWavData(byte[] wav)
        {
            int channels = wav[22];
            int start = 0;
            int pos = 12;   //FIRST CHUNK ID POSITION

            // Starts at offset 12, just past the 12-byte RIFF/WAVE header, and skips whole chunks
            // until the four ID bytes match. If the chunk is never found, the scan runs past the
            // end of the array and throws.
            while (!(wav[pos] == 100 && wav[pos + 1] == 97 && wav[pos + 2] == 116 && wav[pos + 3] == 97))      // "data" chunk
            {
                pos += 4;
                // Little-endian 32-bit size. For example, bytes 16,0,0,0 give 16, so pos moves
                // from 12 to 12+4+4+16=36, the next chunk's ID.
                int chunkSize = wav[pos] + wav[pos + 1] * 256 + wav[pos + 2] * 65536 + wav[pos + 3] * 16777216;
                pos += 4 + chunkSize;
            }
            // Skips the ID and size fields. Everything from here to the end of the file is taken
            // as samples, and the chunk's own size field is not used.
            start = pos + 8;

            int chunk_len = wav.Length - start;//WHOLE WAV FILE

            // For example, 400 data bytes give 200 samples, or 100 stereo frames of 4 bytes each.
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

        public class WavData
        {
            public int Channels { get; set; }
            public int Samples { get; set; }
            public byte[] LeftBytes { get; set; }
            public byte[] RightBytes { get; set; }
        }
    }
}
