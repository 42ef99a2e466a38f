/*
 * Picks the platform audio driver and provides `SampleSource`, a pull-based CSCore wave source fed
 * by pushed buffers. Callers queue byte arrays with `SubmitBuffer`, and the consumer drains them
 * through `Read`, one buffer at a time. When fewer than two buffers remain queued, `Read` asks for
 * more through `needBufferAction`. When nothing is left, it signals the end once through
 * `finishedPlayback`. A flag makes the request fire only once until enough buffers arrive to clear
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace selbevex.AudioEngine.AudioDrivers
{
    public static class AudioManager
    {
        /// <summary>
        /// Gets an available default platform audio driver
        /// </summary>
        public static ISelbevexAudioDriver GetDriverInstance()
        {
            // Always returns a new MonoGame driver; `AvailableDrivers` is not consulted.
            return new MonoGameXAudioAudioDriver();
        }


        /// <summary>
        /// A list of drivers available on this installation
        /// </summary>
        public static Dictionary<string, Type> AvailableDrivers = new Dictionary<string, Type>();

    }
    /// <summary>
    /// XAudio operates on a polling approach
    /// it checks on a constant basis for changes.
    /// This doesn't permit the immediate submission of audio
    /// over the interface.
    /// To get around this, this intermediate
    /// feeds data to this interface
    /// when it needs more data
    /// </summary>
    public class SampleSource : CSCore.IWaveSource
    {
        private System.Action needBufferAction = null;
        private System.Action finishedPlayBack = null;
        /// <summary>
        /// Set once a refill is requested, and cleared only by `SubmitBuffer` once the queue
        /// reaches `buffersRequired`. This stops `Read` from requesting again on every call.
        /// </summary>
        private bool hasRequestedNeededBuffers = false;
        public long Position
        {
            get;
            set;
        }

        public CSCore.WaveFormat WaveFormat
        {
            get;
            private set;
        }

        public bool CanSeek => true;

        /// <summary>
        /// The length of the buffer currently being played, not of the whole stream.
        /// </summary>
        public long Length { get { return _data.Length; } }


        private byte[] _data = null;
        private int buffersRequired = 2;
        private List<byte[]> buffers = new List<byte[]>();
        /// <summary>
        /// The read offset within `_data`, reset to 0 each time a new buffer is taken from the
        /// queue.
        /// </summary>
        private int internalPos = 0;
        /// <summary>
        /// Once set, it is never cleared, so the finished callback fires at most once per instance.
        /// </summary>
        private bool aborting = false;

        public bool IsDisposed = false;
        public SampleSource(int sampleRate, int bits, int channels, int buffersRequired, System.Action needBufferAction, System.Action finishedPlayback)
        {
            this.buffersRequired = buffersRequired;
            this.WaveFormat = new CSCore.WaveFormat(sampleRate, bits, channels);
            this.needBufferAction = needBufferAction;
            this.finishedPlayBack = finishedPlayback;
        }
        /// <summary>
        /// Does nothing after `Dispose`. Reaching `buffersRequired` queued buffers re-arms the
        /// refill request in `Read`.
        /// </summary>
        public void SubmitBuffer(byte[] data)
        {
            if (!IsDisposed) {
                buffers.Add(data);
                System.Diagnostics.Debug.WriteLine("I got a buffer!");
                if (buffers.Count >= buffersRequired) {
                    hasRequestedNeededBuffers = false;
                    System.Diagnostics.Debug.WriteLine("That buffer satisfied my hunger");
                }
            }
        }
        /// <summary>
        /// Returns at most the rest of the current buffer and never spans into the next one, so it
        /// can return fewer than `count` bytes. For example, with a 1000-byte buffer, `internalPos`
        /// at 800 and `count` at 512, it copies 200 bytes and drops the buffer. A read that ends
        /// exactly at the buffer's end also drops it.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int bytesReturned = 0;
            if (_data == null)
            {
                if (buffers != null && buffers.Count > 0)
                {
                    _data = buffers.First();
                    buffers.Remove(buffers.First());
                    internalPos = 0;
                }
            }
            if (_data != null)
            {
                bool finishedBuffer = false;

                int bytesToGet = count;
                if (bytesToGet + internalPos >= _data.Length)
                {
                    bytesToGet = (_data.Length - internalPos);
                    finishedBuffer = true;
                }
                Buffer.BlockCopy(_data, internalPos, buffer, offset, bytesToGet);

                bytesReturned = bytesToGet;
                internalPos += bytesToGet;

                if (finishedBuffer)
                {
                    _data = null;
                }
            }
            else
            {
                // Returns 0 with nothing copied. The first such call reports the end of playback.
                if (!aborting)
                {
                    aborting = true;
                    System.Diagnostics.Debug.WriteLine("audio finished");
                    finishedPlayBack?.Invoke();
                }
            }
            // Compares against a fixed 2 rather than `buffersRequired`.
            if (buffers.Count < 2)
            {
                if (!hasRequestedNeededBuffers)
                {
                    System.Diagnostics.Debug.WriteLine("I need another buffer!");
                    needBufferAction?.Invoke();
                    hasRequestedNeededBuffers = true;
                }
            }
            
            return bytesReturned;
        }

        /// <summary>
        /// After this, `SubmitBuffer` ignores new data.
        /// </summary>
        public void Dispose()
        {
            this._data = null;
            this.buffers = null;
            IsDisposed = true;
        }
    }
}
