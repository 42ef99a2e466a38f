/*
 * Audio output backend contract: initialize with rate, channels and a buffer-request callback;
 * accept interleaved or split short or byte samples; and start, stop and query playback.
 */
using System;

namespace selbevex.AudioEngine.AudioDrivers
{
    public interface ISelbevexAudioDriver : IDisposable
    {
        void Initialize(int frequency, int channels, Action bufferRequiredCallback);
        void SubmitBuffer(short[] stereo);
        void SubmitBuffer(short[] left, short[] right);
        void SubmitBuffer(byte[] stereo);
        void SubmitBuffer(byte[] left, byte[] right);
        bool IsPlaying();
        void Play();
        void Stop();
        string GetName();
    }
}
