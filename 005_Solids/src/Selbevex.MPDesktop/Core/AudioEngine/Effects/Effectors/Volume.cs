/*
 * Scales each sample by a volume control and a pan control, registered under the name "Amplifier".
 */
using System.Linq;
using selbevex.AudioEngine;
using static selbevex.NGPackStorage;
using static selbevex.AudioEngine.Effects.Effectors.EffectorManager;

namespace selbevex.AudioEngine.Effects.Effectors
{
    public class Volume : IEffector
    {
        private readonly EffectorParam[] effectorParams =
        {
            new EffectorParam("Volume", 3f/4, Microsoft.Xna.Framework.Color.Green),
            new EffectorParam("Pan", 1f/2, Microsoft.Xna.Framework.Color.Yellow),
        };

        /// <summary>
        /// This is the key callers must pass to `GetEffector`.
        /// </summary>
        public string GetName() => "Amplifier";

        public EffectorParam[] GetParams() => effectorParams.ToArray();

        public void SetParam(int param, float value) => effectorParams[param].CurrentValue = value;
        public float GetDefault(int param) => effectorParams[param].DefaultValue;
        public Microsoft.Xna.Framework.Color GetColor(int param) => effectorParams[param].Color;

        /// <summary>
        /// A pan of 0.5 leaves both channels at full gain. Below 0.5 only the right channel is cut,
        /// for example a pan of 0.25 gives the right channel a gain of 0.5. Above 0.5 only the left
        /// channel is cut, so a pan of 0.75 gives the left channel 0.5. At the default volume of
        /// 0.75 and a centred pan, 20000 becomes 15000. The cast truncates toward zero.
        /// </summary>
        public short Process(short left, NGLoopModel.ChannelRequired channel)
        {
            float leftright = 1;
            float panLevel = effectorParams[1].CurrentValue;
            if (channel == NGLoopModel.ChannelRequired.Right && panLevel < 0.5f)
            {
                leftright = panLevel * 2;
            }
            if (channel == NGLoopModel.ChannelRequired.Left && panLevel > 0.5f)
            {
                leftright = 1.0f - ((panLevel - 0.5f) * 2);
            }
            return (short)(left * effectorParams[0].CurrentValue * leftright);
        }
    }
}
