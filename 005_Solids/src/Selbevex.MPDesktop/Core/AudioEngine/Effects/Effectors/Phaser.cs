/*
 * A mono phaser: four first-order allpass stages in series, with feedback from the last stage into
 * the input. Their shared coefficient sweeps exponentially up and down between a minimum and a
 * maximum frequency. `UpdateParams` converts the six controls into the sweep bounds and step.
 * `Process` runs one sample through the chain and advances the sweep. The `channel` argument is
 * not used, so every call shares one filter state.
 */
using System;
using System.Linq;
using static selbevex.NGPackStorage;
using static selbevex.AudioEngine.Effects.Effectors.EffectorManager;

namespace selbevex.AudioEngine.Effects.Effectors
{
    public class Phaser : IEffector
    {
        /// <summary>
        /// Input (`x`) and output (`y`) memories of the four allpass stages, kept between calls.
        /// </summary>
        private float m_x1 = 0;
        private float m_x2 = 0;
        private float m_x3 = 0;
        private float m_x4 = 0;
        private float m_y1 = 0;
        private float m_y2 = 0;
        private float m_y3 = 0;
        private float m_y4 = 0;
        /// <summary>
        /// Fixed; the sweep math assumes 44100 Hz regardless of the actual stream rate.
        /// </summary>
        private float m_SamplingRate = 44100;
        #region Parameters
        private float m_Dry => effectorParams[0].CurrentValue;
        private float m_Wet => effectorParams[1].CurrentValue;

        private float m_Feedback => effectorParams[2].CurrentValue;

        /// <summary>
        /// The controls are scaled here. With each at its default of 0.5, the sweep rate is 1, the
        /// range is 4 octaves and the frequency is 100.
        /// </summary>
        private float m_SweepRate => effectorParams[3].CurrentValue * 2;

        private float m_SweepRange => effectorParams[4].CurrentValue * 8;

        private float m_Frequency => effectorParams[5].CurrentValue * 200;
        #endregion
        private float m_MinWp;
        private float m_MaxWp;
        private float m_Wp;
        private float m_Rate;
        private float m_SweepFac;

        /// <summary>
        /// Field initializers run before this body, so `effectorParams` is filled even though it is
        /// declared later.
        /// </summary>
        public Phaser()
        {
            UpdateParams();
        }
        /// <summary>
        /// With the defaults, `MinWp` = π·100/44100 ≈ 0.00712, `b` = 2^4 = 16, and `MaxWp` ≈ 0.114.
        /// `Rate` = 16^(2/44100) ≈ 1.0001257, so one upward sweep takes 44100/2 samples, or half a
        /// second. Each call restarts the sweep at the minimum.
        /// </summary>
        private void UpdateParams()
        {
            m_MinWp = (float)(Math.PI * m_Frequency / m_SamplingRate);
            double b = Math.Pow(2, m_SweepRange);
            m_MaxWp = (float)(Math.PI * m_Frequency * b / m_SamplingRate);
            m_Rate = (float)Math.Pow(b, 2 * m_SweepRate / m_SamplingRate);
            m_SweepFac = m_Rate;
            m_Wp = m_MinWp;
        }

        private readonly EffectorParam[] effectorParams =
        {
            new EffectorParam("Dry Mix", 1f, Microsoft.Xna.Framework.Color.LightGreen),
            new EffectorParam("Wet Mix", 1f, Microsoft.Xna.Framework.Color.LightBlue),
            new EffectorParam("Feedback", 0.2f, Microsoft.Xna.Framework.Color.Cyan),
            new EffectorParam("Sweep Rate", 0.5f, Microsoft.Xna.Framework.Color.Cyan),
            new EffectorParam("Sweep Range", 0.5f, Microsoft.Xna.Framework.Color.Cyan),
            new EffectorParam("Frequency", 0.5f, Microsoft.Xna.Framework.Color.Cyan)
        };
        public string GetName() => "Phaser";
        public EffectorParam[] GetParams() => effectorParams.ToArray();
        public void SetParam(int param, float value)
        {
            effectorParams[param].CurrentValue = value;
            UpdateParams();
        }
        public float GetDefault(int param) => effectorParams[param].DefaultValue;
        public Microsoft.Xna.Framework.Color GetColor(int param) => effectorParams[param].Color;
        public short Process(short left, NGLoopModel.ChannelRequired channel)
        {
            float x5 = (float)left / 32767;
            // The allpass coefficient. At `Wp` ≈ 0.00712 it is about 0.9859.
            float a1 = (1 - m_Wp) / (1 + m_Wp);

            // Feeds back the previous call's final stage output.
            float y0 = x5 + m_Feedback * m_y4;
            m_y1 = a1 * (m_y1 + y0) - m_x1;
            m_x1 = y0;
            m_y2 = a1 * (m_y2 + m_y1) - m_x2;
            m_x2 = m_y1;
            m_y3 = a1 * (m_y3 + m_y2) - m_x3;
            m_x3 = m_y2;
            m_y4 = a1 * (m_y4 + m_y3) - m_x4;
            m_x4 = m_y3;
            float fwd = m_y4 * m_Wet + x5 * m_Dry;
            // Multiplies `Wp` by the factor each sample and reverses direction once it passes a
            // bound. It can overshoot by one step.
            m_Wp *= m_SweepFac;
            if (m_Wp > m_MaxWp) m_SweepFac = 1 / m_Rate;
            else if (m_Wp < m_MinWp) m_SweepFac = m_Rate;
            // Clamps to ±1 before scaling back, so a sum of 1.3 becomes 32767 instead of wrapping
            // around.
            var s = (short)(Math.Max(-1f, Math.Min(1f, fwd)) * 32767);
            return s;
        }
    }
}
