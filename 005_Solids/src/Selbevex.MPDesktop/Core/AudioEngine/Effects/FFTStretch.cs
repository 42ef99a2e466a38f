using System;
using NAudio.Dsp;

namespace selbevex.AudioEngine.Effects
{
    /// <summary>
    /// FFT time-stretch and pitch-shift: a phase vocoder.
    /// Stretch changes the length and keeps the pitch; PitchShift changes the pitch and keeps the length
    /// (stretch by the ratio, then resample back to the original length).
    /// </summary>
    public class FFTStretch : IPitchEngine
    {
        private const int FrameBits = 11;
        private const int FrameSize = 1 << FrameBits;       // 2048 samples, ~46ms at 44.1kHz
        private const int SynthesisHop = FrameSize / 4;     // 75% overlap

        private static readonly float[] Window = MakeHann(FrameSize);

        public short[] Stretch(short[] sample, int desiredLength)
        {
            if (desiredLength <= 0)
            {
                return new short[0];
            }

            if (sample == null || sample.Length == 0)
            {
                return new short[desiredLength];
            }

            if (desiredLength == sample.Length)
            {
                return (short[])sample.Clone();
            }

            var stretched = Vocode(sample, desiredLength);
            var output = new short[desiredLength];
            for (int i = 0; i < desiredLength; i++)
            {
                output[i] = ToShort(stretched[i]);
            }

            return output;
        }

        /// <param name="adjust">frequency ratio: 2 is an octave up, 0.5 an octave down</param>
        public short[] PitchShift(short[] sample, float adjust)
        {
            if (sample == null)
            {
                return null;
            }

            if (sample.Length == 0 || adjust <= 0 || adjust == 1f)
            {
                return (short[])sample.Clone();
            }

            int stretchedLength = Math.Max(1, (int)Math.Round(sample.Length * (double)adjust));
            var stretched = Vocode(sample, stretchedLength);

            // play the stretched audio back at 'adjust' times the speed: original length, new pitch
            var output = new short[sample.Length];
            double step = (double)stretchedLength / sample.Length;
            for (int i = 0; i < output.Length; i++)
            {
                double pos = i * step;
                int index = (int)pos;
                float frac = (float)(pos - index);
                float a = index < stretchedLength ? stretched[index] : 0f;
                float b = index + 1 < stretchedLength ? stretched[index + 1] : a;
                output[i] = ToShort(a + (b - a) * frac);
            }

            return output;
        }

        /// <summary>
        /// Phase vocoder: analysis frames taken every (hop / ratio) samples of the input,
        /// each bin's phase advanced by its measured true frequency over the synthesis hop,
        /// overlap-added every hop samples of the output.
        /// </summary>
        private static float[] Vocode(short[] input, int outputLength)
        {
            const int n = FrameSize;
            const int half = n / 2;
            double ratio = (double)outputLength / input.Length;

            var output = new float[outputLength];
            var windowSum = new float[outputLength];
            var lastPhase = new double[half + 1];
            var sumPhase = new double[half + 1];
            var frame = new Complex[n];
            var magnitude = new double[half + 1];
            var phase = new double[half + 1];
            var trueFrequency = new double[half + 1];
            var peaks = new int[half];
            var peakPhase = new double[half];

            bool firstFrame = true;
            int previousInputStart = 0;

            for (int k = 0; ; k++)
            {
                int outputStart = k * SynthesisHop - n + SynthesisHop;
                if (outputStart >= outputLength)
                {
                    break;
                }

                double inputCentre = (outputStart + half) / ratio;
                int inputStart = (int)Math.Round(inputCentre) - half;
                int analysisHop = inputStart - previousInputStart;

                for (int i = 0; i < n; i++)
                {
                    int idx = inputStart + i;
                    frame[i].X = idx >= 0 && idx < input.Length ? input[idx] * Window[i] : 0f;
                    frame[i].Y = 0f;
                }

                FastFourierTransform.FFT(true, FrameBits, frame);

                for (int bin = 0; bin <= half; bin++)
                {
                    double re = frame[bin].X;
                    double im = frame[bin].Y;
                    phase[bin] = Math.Atan2(im, re);
                    magnitude[bin] = Math.Sqrt(re * re + im * im);

                    double omega = 2 * Math.PI * bin / n;
                    trueFrequency[bin] = omega;
                    if (!firstFrame && analysisHop > 0)
                    {
                        double delta = phase[bin] - lastPhase[bin] - omega * analysisHop;
                        delta -= 2 * Math.PI * Math.Round(delta / (2 * Math.PI));
                        trueFrequency[bin] = omega + delta / analysisHop;
                    }

                    lastPhase[bin] = phase[bin];
                }

                if (firstFrame)
                {
                    Array.Copy(phase, sumPhase, half + 1);
                }
                else
                {
                    // identity phase locking: each spectral peak advances by its own true frequency,
                    // the bins around it keep their phase relation to it (keeps the partials coherent)
                    int peakCount = 0;
                    for (int bin = 1; bin < half; bin++)
                    {
                        if (magnitude[bin] > 0 && magnitude[bin] > magnitude[bin - 1] && magnitude[bin] >= magnitude[bin + 1])
                        {
                            peaks[peakCount++] = bin;
                        }
                    }

                    if (peakCount == 0)
                    {
                        for (int bin = 0; bin <= half; bin++)
                        {
                            sumPhase[bin] += trueFrequency[bin] * SynthesisHop;
                        }
                    }
                    else
                    {
                        for (int p = 0; p < peakCount; p++)
                        {
                            peakPhase[p] = sumPhase[peaks[p]] + trueFrequency[peaks[p]] * SynthesisHop;
                        }

                        int owner = 0;
                        for (int bin = 0; bin <= half; bin++)
                        {
                            while (owner + 1 < peakCount && bin > (peaks[owner] + peaks[owner + 1]) / 2)
                            {
                                owner++;
                            }

                            sumPhase[bin] = peakPhase[owner] + phase[bin] - phase[peaks[owner]];
                        }
                    }
                }

                for (int bin = 0; bin <= half; bin++)
                {
                    frame[bin].X = (float)(magnitude[bin] * Math.Cos(sumPhase[bin]));
                    frame[bin].Y = (float)(magnitude[bin] * Math.Sin(sumPhase[bin]));
                }

                for (int bin = 1; bin < half; bin++)
                {
                    frame[n - bin].X = frame[bin].X;
                    frame[n - bin].Y = -frame[bin].Y;
                }

                FastFourierTransform.FFT(false, FrameBits, frame);

                for (int i = 0; i < n; i++)
                {
                    int o = outputStart + i;
                    if (o >= 0 && o < outputLength)
                    {
                        output[o] += frame[i].X * Window[i];
                        windowSum[o] += Window[i] * Window[i];
                    }
                }

                previousInputStart = inputStart;
                firstFrame = false;
            }

            for (int i = 0; i < outputLength; i++)
            {
                if (windowSum[i] > 1e-3f)
                {
                    output[i] /= windowSum[i];
                }
            }

            return output;
        }

        private static float[] MakeHann(int size)
        {
            var window = new float[size];
            for (int i = 0; i < size; i++)
            {
                window[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / size));
            }

            return window;
        }

        private static short ToShort(float value)
        {
            if (value > short.MaxValue) return short.MaxValue;
            if (value < short.MinValue) return short.MinValue;
            return (short)Math.Round(value);
        }
    }
}
