/*
 * Decoders list the extensions they handle and turn raw bytes into two arrays.
 */
using System.Collections.Generic;

namespace dorvezo.AudioDecoder
{
    public interface IAudioDecoder
    {
        List<string> SupportedExtensions();


        ( byte[] raw, byte[] processed ) DecodeAudio(byte[] rawData);
    }
}
