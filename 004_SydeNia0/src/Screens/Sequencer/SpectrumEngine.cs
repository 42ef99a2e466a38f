using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using NAudio.Dsp;
using selbevex.Helpers;

namespace selbevex.Screens.Sequencer.Spectrum
{
    /// <summary>
    /// FFT spectrum of the playing buffer for the playback visualiser.
    /// Add() takes the interleaved stereo floats of AudioCore.BufferQueue.GetBufferFloats;
    /// GetLine() gives the spectrum as a line in the visualiser's fractional form
    /// (X 0..1 left to right, Y 0.5 at silence and smaller as the band gets louder, as BufferQueue.GetWaveForm).
    /// </summary>
    public class SpectrumEngine : ISpectrumProvider
    {
        public const int FftSize = 1024;
        private const int FftM = 10; // 2^10 = FftSize
        private const int SampleRate = 44100;
        private const int Bands = 128;
        private const float MinFrequency = 30f;
        private const float MinDecibels = -90f;
        private const float MaxDecibels = -10f;

        private float[] history;
        private int historyPos;
        private float[] window;
        private Complex[] fftData;
        private float[] magnitudes;
        private bool hasNewData;

        public void SetUp()
        {
            history = new float[FftSize];
            historyPos = 0;
            window = new float[FftSize];
            for (int i = 0; i < FftSize; i++)
            {
                window[i] = (float)FastFourierTransform.HannWindow(i, FftSize);
            }
            fftData = new Complex[FftSize];
            magnitudes = new float[FftSize / 2];
            hasNewData = false;
        }

        /// <summary>
        /// Adds interleaved stereo samples (-1..1) to the analysis window, mixed to mono.
        /// </summary>
        public void Add(float[] samples)
        {
            if (history == null)
            {
                SetUp();
            }
            if (samples == null || samples.Length == 0)
            {
                return;
            }

            for (int i = 0; i + 1 < samples.Length; i += 2)
            {
                history[historyPos] = (samples[i] + samples[i + 1]) * 0.5f;
                historyPos = (historyPos + 1) % FftSize;
            }
            hasNewData = true;
        }

        /// <summary>
        /// The spectrum of the latest samples as a line, or null when nothing was added since the last call.
        /// </summary>
        public ColouredLinePointList GetLine(Color color)
        {
            if (!hasNewData)
            {
                return null;
            }
            hasNewData = false;

            Transform();

            var line = new ColouredLinePointList { Points = new List<ColouredLinePointList.ColouredLinePoint>(Bands) };
            float maxFrequency = SampleRate / 2f;
            float ratio = maxFrequency / MinFrequency;
            for (int b = 0; b < Bands; b++)
            {
                // logarithmic bands, as the ear hears them
                int lo = GetFftBandIndex(MinFrequency * (float)Math.Pow(ratio, (float)b / Bands));
                int hi = GetFftBandIndex(MinFrequency * (float)Math.Pow(ratio, (float)(b + 1) / Bands));
                float peak = 0f;
                for (int i = lo; i <= hi; i++)
                {
                    peak = Math.Max(peak, magnitudes[i]);
                }

                float height = Scale(peak);
                line.Points.Add(new ColouredLinePointList.ColouredLinePoint(new Vector2((float)b / (Bands - 1), 0.5f - height * 0.5f), color));
            }
            return line;
        }

        /// <summary>
        /// Writes the magnitudes of the latest samples' FFT bins into fftBuffer (as many as fit); context is not used.
        /// </summary>
        public bool GetFftData(float[] fftBuffer, object context)
        {
            if (history == null || fftBuffer == null)
            {
                return false;
            }
            Transform();
            Array.Copy(magnitudes, fftBuffer, Math.Min(magnitudes.Length, fftBuffer.Length));
            return true;
        }

        public int GetFftBandIndex(float frequency)
        {
            int index = (int)(frequency / (SampleRate / 2f) * (FftSize / 2));
            return Math.Max(0, Math.Min(FftSize / 2 - 1, index));
        }

        private void Transform()
        {
            for (int i = 0; i < FftSize; i++)
            {
                // oldest sample first
                fftData[i].X = history[(historyPos + i) % FftSize] * window[i];
                fftData[i].Y = 0f;
            }
            FastFourierTransform.FFT(true, FftM, fftData);
            for (int i = 0; i < FftSize / 2; i++)
            {
                // forward FFT is scaled by 1/n: double for the mirrored half, double again for the Hann window
                magnitudes[i] = (float)Math.Sqrt(fftData[i].X * fftData[i].X + fftData[i].Y * fftData[i].Y) * 4f;
            }
        }

        // decibel scaling (ScalingStrategy.Decibel): 0 at MinDecibels, 1 at MaxDecibels
        private static float Scale(float magnitude)
        {
            float db = 20f * (float)Math.Log10(Math.Max(magnitude, 1e-9f));
            return MathHelper.Clamp((db - MinDecibels) / (MaxDecibels - MinDecibels), 0f, 1f);
        }
    }
}
