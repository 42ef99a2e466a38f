/*
 * Sends 16-bit PCM to DirectSound through CSCore. Initialize builds a SampleSource wrapped in a
 * BufferSource, and every SubmitBuffer overload turns its input into one interleaved byte array
 * for that SampleSource. Play opens a new DirectSoundOut on the buffer. Initialize must run before
 * SubmitBuffer or Play, and Play before IsPlaying, because those members use fields that start
 * null. Stop disposes the output and the sample source, so submitting again needs a fresh
 * Initialize.
 */
using System;
using System.Runtime.InteropServices;
using CSCore.SoundOut;
using CSCore.Streams;

namespace selbevex.AudioEngine.AudioDrivers
{
    public class CSCoreDirectXAudioDriver : ISelbevexAudioDriver
    {
        private BufferSource buff;
        private DirectSoundOut waveOut;
        private SampleSource selbevexSampleSource;
        int buffersRequired = 4;

        public void Initialize(int frequency, int channels, Action bufferRequiredCallback)
        {
            // Besides the caller's buffer-request callback, the driver passes its own Stop, and
            // the sample format is fixed at 16 bits.
            selbevexSampleSource = new SampleSource(frequency, 16, channels, buffersRequired, bufferRequiredCallback, Stop);
            buff = new BufferSource(selbevexSampleSource, 88200);
        }

        public void SubmitBuffer(short[] stereo)
        {
            var byteStuff = MemoryMarshal.Cast<short, byte>(stereo.AsSpan());
            SubmitBuffer(byteStuff.ToArray());
        }

        public void SubmitBuffer(short[] left, short[] right)
        {
            var byteStuffLeft = MemoryMarshal.Cast<short, byte>(left.AsSpan());
            var byteStuffRight = MemoryMarshal.Cast<short, byte>(right.AsSpan());

            SubmitBuffer(byteStuffLeft.ToArray(), byteStuffRight.ToArray());
        }

        public void SubmitBuffer(byte[] stereo)
        {
            selbevexSampleSource.SubmitBuffer(stereo);
        }

        public void SubmitBuffer(byte[] left, byte[] right)
        {
            byte[] newData = new byte[left.Length * 2];
            // Builds each frame from two left bytes followed by two right bytes, e.g. left L0 L1
            // L2 L3 and right R0 R1 R2 R3 become L0 L1 R0 R1 L2 L3 R2 R3. The left length must be
            // even, and right must be at least as long as left.
            for (int i = 0, j = 0; i < left.Length * 2; i += 4, j += 2)
            {
                newData[i] = left[j];
                newData[i + 1] = left[j + 1];
                newData[i + 2] = right[j];
                newData[i + 3] = right[j + 1];
            }

            SubmitBuffer(newData);
        }

        public bool IsPlaying()
        {
            return waveOut.PlaybackState == PlaybackState.Playing;
        }

        public void Play()
        {
            waveOut = new DirectSoundOut();
            waveOut.Initialize(buff);
            waveOut.Play();
        }

        public void Stop()
        {
            try
            {
                waveOut?.Stop();
                waveOut?.Dispose();
            }
            catch
            {
                /* ignore */
            }

            selbevexSampleSource?.Dispose();
            selbevexSampleSource = null;
        }

        public string GetName()
        {
            return "CSCore DirectX";
        }

        public void Dispose()
        {
            buff?.Dispose();
            waveOut?.Dispose();
            selbevexSampleSource?.Dispose();
        }
    }
}
