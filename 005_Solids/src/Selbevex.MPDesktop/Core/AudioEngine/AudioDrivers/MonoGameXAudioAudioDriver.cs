/*
 * Plays PCM audio through a MonoGame `DynamicSoundEffectInstance`, which raises `BufferNeeded`
 * when it wants more data. `Initialize` creates the instance and routes that event to the caller's
 * callback. The caller answers by pushing data through one of the `SubmitBuffer` overloads, which
 * accept either interleaved data or separate left and right channels, as bytes or 16-bit samples.
 * `Stop` disposes the instance, so `Initialize` must run again before further playback.
 */
using Microsoft.Xna.Framework.Audio;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace selbevex.AudioEngine.AudioDrivers
{
    public class MonoGameXAudioAudioDriver : ISelbevexAudioDriver, IDisposable
    {
        private Action bufferRequiredCallback = null;
        private DynamicSoundEffectInstance dse = null;


        /// <summary>
        /// True only while the instance is in the Playing state and still has queued buffers.
        /// </summary>
        public bool IsPlaying() => dse != null && dse.State == SoundState.Playing && dse.PendingBufferCount > 0;

        public void Initialize(int frequency, int channels, Action bufferRequiredCallback)
        {
            // The cast relies on XNA's `AudioChannels` values, where Mono is 1 and Stereo is 2.
            dse = new DynamicSoundEffectInstance(frequency, (AudioChannels)channels);
            this.bufferRequiredCallback = bufferRequiredCallback;
            dse.BufferNeeded += BufferRequired;
        }

        private void BufferRequired(object sender, EventArgs e)
        {
            bufferRequiredCallback?.Invoke();
        }

        public void Play()
        {
            dse?.Play();
        }

        /// <summary>
        /// Disposes and clears the instance, so later `Play` and `SubmitBuffer` calls have no
        /// instance until `Initialize` runs again.
        /// </summary>
        public void Stop()
        {
            if (dse != null)
            {
                dse.Stop();
                dse.Dispose();
                dse = null;
            }
        }

        public string GetName()
        {
            return "MonoGame Platform Audio";
        }

        /// <summary>
        /// Reinterprets the samples as bytes in machine byte order, then copies them into a new
        /// array.
        /// </summary>
        public void SubmitBuffer(Int16[] stereo)
        {
            Span<Int16> dataSource = new Span<short>(stereo);

            var vv = MemoryMarshal.Cast<Int16, byte>(dataSource);
            this.SubmitBuffer(vv.ToArray());
        }

        /// <summary>
        /// Both arrays are converted to bytes and then interleaved by the byte overload, which
        /// reads from `right` as many samples as `left` holds.
        /// </summary>
        public void SubmitBuffer(Int16[] left, Int16[] right)
        {
            Span<Int16> dataSourceLeft = new Span<short>(left);
            Span<Int16> dataSourceRight = new Span<short>(right);

            var vv = MemoryMarshal.Cast<Int16, byte>(dataSourceLeft);
            var vv2 = MemoryMarshal.Cast<Int16, byte>(dataSourceRight);
            this.SubmitBuffer(vv.ToArray(), vv2.ToArray());
        }

        public void SubmitBuffer(byte[] stereo)
        {
            // Any exception here is discarded, including one raised when `Initialize` has not run.
            try
            {
                dse.SubmitBuffer(stereo);
            }catch { }
        }

        /// <summary>
        /// Interleaves the two channels 2 bytes at a time into L,R frames. For example, with i=4
        /// and position=2, the destination bytes 4 to 7 become `left[2]`, `left[3]`, `right[2]`,
        /// `right[3]`. `right` must be at least as long as `left`.
        /// </summary>
        public void SubmitBuffer(byte[] left, byte[] right)
        {
            byte[] destination = new byte[left.Length * 2];
            int position = 0;
            for (int i = 0; i < left.Length * 2; i+=4)
            {
                destination[i] = left[position];
                destination[i + 1] = left[position + 1];
                destination[i + 2] = right[position];
                destination[i + 3] = right[position + 1];
                position += 2;
            }
            dse?.SubmitBuffer(destination);
        }

        public void Dispose()
        {
            dse?.Dispose();
        }
    }
}
