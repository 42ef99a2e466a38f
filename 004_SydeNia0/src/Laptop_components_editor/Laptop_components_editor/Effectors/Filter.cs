/*
 * Runs each 16-bit sample through a CSCore low-pass biquad and then a high-pass biquad, with the
 * cutoffs steered by two parameters in the 0..1 range. Both filters keep their internal state
 * between calls to Process. The parameters are read on every sample, so a SetParam call takes
 * effect from the next sample.
 */
using System;
using System.Linq;
using CSCore;
using CSCore.DSP;
using Microsoft.Xna.Framework;

namespace selbevex.AudioEngine.Effects.Effectors
{
    public class Filter : IEffector
    {
        private LowpassFilter lowpassFilter = new LowpassFilter(44100, 1000);
        private HighpassFilter highpassFilter = new HighpassFilter(44100, 4000);

        /// <summary>
        /// Index 0 drives the low-pass and index 1 the high-pass. SetParam, GetDefault and GetColor
        /// use these positions, and an index outside 0..1 throws.
        /// </summary>
        private readonly EffectorManager.EffectorParam[] effectorParams = new EffectorManager.EffectorParam[]
        {
            new EffectorManager.EffectorParam("LowPass", 1f, Color.Red),
            new EffectorManager.EffectorParam("HighPass", 0f, Color.Blue),
        };

        public string GetName()
        {
            return "Cutoff Filter";
        }

        public EffectorManager.EffectorParam[] GetParams()
        {
            return effectorParams.ToArray();
        }

        public void SetParam(int param, float value)
        {
            effectorParams[param].CurrentValue = value;
        }

        public float GetDefault(int param)
        {
            return effectorParams[param].DefaultValue;
        }

        public Color GetColor(int param)
        {
            return effectorParams[param].Color;
        }

        public short Process(short left, NGPackStorage.NGLoopModel.ChannelRequired channel)
        {
            float outputLevel = 1;

            var lp = effectorParams[0].CurrentValue;
            var hp = effectorParams[1].CurrentValue;

            // LowPassFilter
            {
                // A higher LowPass value lowers the cutoff: 0.5 gives coefP 0.5 and a cutoff of
                // 5512.5 Hz. Above 0.975 the output also fades linearly and reaches silence at
                // 1.0, which is the default.
                double coefP = 1.0f - lp;
                if (coefP < 0.025f)
                {
                    outputLevel = (float) (coefP * 40);
                }

                if (coefP < 0.001f)
                    coefP = 0.001f;

                if (coefP > 0.99f)
                    coefP = 0.99f;

                double cutoff = 11025 * coefP;

                lowpassFilter.Frequency = cutoff;
                var newLeft = lowpassFilter.Process(left);

                short filteredLeft = (short) newLeft;
                filteredLeft = (short) (filteredLeft * outputLevel);

                left = filteredLeft;
            }

            // HighPass Filter
            {
                outputLevel = 1;

                float coefP = hp;
                float inverseCoef = 1.0f - coefP;
                // A HighPass value above 0.975 fades the output the same way, down to zero at 1.0.
                if (inverseCoef < 0.025f)
                {
                    outputLevel = inverseCoef * 40;
                }

                if (coefP < 0.001f)
                    coefP = 0.001f;

                if (coefP > 0.99f)
                    coefP = 0.99f;

                float cutoff = 22050 * coefP;

                // The current frequency is compared with cutoff, then set to 0.75 + cutoff / 4.
                // With the default HighPass of 0, coefP clamps to 0.001, cutoff is 22.05, and the
                // frequency becomes about 6.26 Hz.
                if (Math.Abs(highpassFilter.Frequency - cutoff) > 5)
                {
                    if (highpassFilter.Q != 2)
                    {
                        highpassFilter.Q = 2;
                    }

                    highpassFilter.Frequency = (0.75f + cutoff / 4);
                }

                left = (short) (highpassFilter.Process(left) * outputLevel);
            }

            return left;
        }
    }
}
