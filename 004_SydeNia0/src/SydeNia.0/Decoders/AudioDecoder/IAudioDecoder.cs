/*
 * Decoder contract: list the supported file extensions, and decode raw bytes into separate left
 * and right byte arrays.
 */
using System.Collections.Generic;

namespace selbevex.AudioDecoder
{
    public interface IAudioDecoder
    {
        List<string> SupportedExtensions();

        (byte[] leftBytes, byte[] rightBytes) DecodeAudio(byte[] rawData);
    }
}
