// Stand-in for the CSCore audio library (Windows-only, not served): only the members selbevex calls.
// LowpassFilter/HighpassFilter hand on to NAudio.Core's BiQuadFilter (cross-platform) and do the real filtering.
// WaveOut, DirectSoundOut, BufferSource, IWaveSource and WaveFormat are plain stand-ins
// of Windows sound devices: they let the two CSCore drivers run.
// Sound on this platform plays through MonoGameXAudioAudioDriver (AudioManager.GetDriverInstance).
using System;
using NAudio.Dsp;

namespace CSCore
{
    /// <summary>Stand-in for CSCore.WaveFormat: sample rate, bits per sample, channels.</summary>
    public class WaveFormat
    {
        public int SampleRate { get; }
        public int BitsPerSample { get; }
        public int Channels { get; }
        public int BlockAlign => Channels * BitsPerSample / 8;
        public int BytesPerSecond => SampleRate * BlockAlign;

        public WaveFormat() : this(44100, 16, 2) { }

        public WaveFormat(int sampleRate, int bits, int channels)
        {
            SampleRate = sampleRate;
            BitsPerSample = bits;
            Channels = channels;
        }
    }

    /// <summary>Stand-in for CSCore.IWaveSource: a readable stream of PCM bytes.</summary>
    public interface IWaveSource : IDisposable
    {
        int Read(byte[] buffer, int offset, int count);
        WaveFormat WaveFormat { get; }
        long Position { get; set; }
        long Length { get; }
        bool CanSeek { get; }
    }
}

namespace CSCore.DSP
{
    /// <summary>What the two filters share: a biquad whose frequency and Q can be changed while it runs.</summary>
    public abstract class BiquadFilterStandIn
    {
        private readonly int sampleRate;
        private double frequency;
        private double q = 1 / Math.Sqrt(2);
        private readonly BiQuadFilter filter;

        protected BiquadFilterStandIn(int sampleRate, double frequency)
        {
            this.sampleRate = sampleRate;
            this.frequency = frequency;
            filter = BiQuadFilter.AllPassFilter(sampleRate, (float)frequency, (float)q);
            Set(filter, sampleRate, (float)frequency, (float)q);
        }

        protected abstract void Set(BiQuadFilter filter, int sampleRate, float frequency, float q);

        public double Frequency
        {
            get => frequency;
            set { frequency = value; Set(filter, sampleRate, (float)frequency, (float)q); }
        }

        public double Q
        {
            get => q;
            set { q = value; Set(filter, sampleRate, (float)frequency, (float)q); }
        }

        public float Process(float input) => filter.Transform(input);
    }

    /// <summary>Stand-in for CSCore.DSP.LowpassFilter over NAudio's biquad low-pass.</summary>
    public class LowpassFilter : BiquadFilterStandIn
    {
        public LowpassFilter(int sampleRate, double frequency) : base(sampleRate, frequency)
        {
        }

        protected override void Set(BiQuadFilter filter, int sampleRate, float frequency, float q) => filter.SetLowPassFilter(sampleRate, frequency, q);
    }

    /// <summary>Stand-in for CSCore.DSP.HighpassFilter over NAudio's biquad high-pass.</summary>
    public class HighpassFilter : BiquadFilterStandIn
    {
        public HighpassFilter(int sampleRate, double frequency) : base(sampleRate, frequency)
        {
        }

        protected override void Set(BiQuadFilter filter, int sampleRate, float frequency, float q) => filter.SetHighPassFilter(sampleRate, frequency, q);
    }
}

namespace CSCore.Streams
{
    /// <summary>Stand-in for CSCore.Streams.BufferSource: passes reads on to its source.</summary>
    public class BufferSource : IWaveSource
    {
        private readonly IWaveSource source;
        public int BufferSize { get; }

        public BufferSource(IWaveSource source, int bufferSize)
        {
            this.source = source;
            BufferSize = bufferSize;
        }

        public int Read(byte[] buffer, int offset, int count) => source.Read(buffer, offset, count);
        public WaveFormat WaveFormat => source.WaveFormat;
        public long Position { get => source.Position; set => source.Position = value; }
        public long Length => source.Length;
        public bool CanSeek => source.CanSeek;
        public void Dispose() { }
    }
}

namespace CSCore.SoundOut
{
    public enum PlaybackState
    {
        Stopped,
        Playing,
        Paused
    }

    /// <summary>Stand-in for a Windows sound device: keeps its state, plays nothing.</summary>
    public abstract class StandInSoundOut : IDisposable
    {
        protected IWaveSource Source;
        public PlaybackState PlaybackState { get; private set; } = PlaybackState.Stopped;

        public void Initialize(IWaveSource source) => Source = source;
        public void Play() => PlaybackState = PlaybackState.Playing;
        public void Pause() => PlaybackState = PlaybackState.Paused;
        public void Stop() => PlaybackState = PlaybackState.Stopped;
        public void Dispose()
        {
            PlaybackState = PlaybackState.Stopped;
            Source = null;
        }
    }

    /// <summary>Stand-in for CSCore.SoundOut.WaveOut (Windows waveOut device).</summary>
    public class WaveOut : StandInSoundOut
    {
        public int Latency { get; }
        public WaveOut() : this(100) { }
        public WaveOut(int latency) { Latency = latency; }
    }

    /// <summary>Stand-in for CSCore.SoundOut.DirectSoundOut (Windows DirectSound device).</summary>
    public class DirectSoundOut : StandInSoundOut
    {
    }
}
