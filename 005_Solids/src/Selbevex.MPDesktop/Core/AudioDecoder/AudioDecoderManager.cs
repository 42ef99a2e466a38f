using System.Collections.Generic;
using System.Linq;
using SolmeTro;

namespace selbevex.AudioDecoder
{
    /// <summary>
    /// The registry of the audio decoders the program holds:
    /// picks a decoder by the file's extension
    /// </summary>
    public static class AudioDecoderManager
    {
        private static readonly List<IAudioDecoder> Decoders = new List<IAudioDecoder>
        {
            new WaveDecoder(),
            new WavePackDecoder()
        };

        private static string GetExtension(string fileNameOrExtension)
        {
            return (fileNameOrExtension ?? string.Empty).Split('.').Last().Trim().ToLowerInvariant();
        }

        private static IAudioDecoder GetDecoder(string fileNameOrExtension)
        {
            var ext = GetExtension(fileNameOrExtension);
            return Decoders.FirstOrDefault(x => x.SupportedExtensions().Contains(ext));
        }

        /// <summary>
        /// True when a decoder handles this extension ("wv") or file name ("loop.wv")
        /// </summary>
        public static bool IsSupportedExtension(string fileNameOrExtension)
        {
            return GetDecoder(fileNameOrExtension) != null;
        }

        /// <summary>
        /// Reads the file (plain or inside a pack) and returns its left and right 16 bit sample bytes
        /// </summary>
        public static (byte[] leftBytes, byte[] rightBytes) DecodeFile(string path)
        {
            var decoder = GetDecoder(path);
            if (decoder == null)
            {
                throw new System.NotSupportedException("No audio decoder for " + path);
            }

            return decoder.DecodeAudio(SelbevexPackFormatFileSystem.GetBytes(path));
        }
    }
}
