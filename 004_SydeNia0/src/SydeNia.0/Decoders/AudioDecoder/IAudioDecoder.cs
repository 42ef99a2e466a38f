using System.Collections.Generic;
using System.Windows.Forms;

namespace selbevex.AudioDecoder
{
    public interface IAudioDecoder
    {
        List<string> SupportedExtensions();

        (byte[], byte[]) DecodeAudio(byte[] rawData);
    }
}
