/*
 * Scales each sample by the Volume parameter and by a pan factor. The pan factor only turns down
 * the channel on the side away from the pan direction.
 */
using System.Linq;
using Microsoft.Xna.Framework;

namespace selbevex.AudioEngine.Effects.Effectors
{
    public class Volume : IEffector
    {
        private readonly EffectorManager.EffectorParam[] effectorParams = new EffectorManager.EffectorParam[]
        {
            new EffectorManager.EffectorParam("Volume", 0.75f, Color.Green),
            new EffectorManager.EffectorParam("Pan", 0.5f, Color.Yellow),
        };

        public string GetName()
        {
            return "Amplifier";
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
            float extra = 1;

            // A pan of 0.5 leaves both channels at full level. A pan of 0.25 halves the right
            // channel. A pan of 0.75 halves the left, since extra becomes 1 - (0.25 * 2) = 0.5.
            var panParam = effectorParams[1].CurrentValue;

            // A channel value other than Left or Right keeps extra at 1.
            if (channel == NGPackStorage.NGLoopModel.ChannelRequired.Right)
            {
                if (panParam < 0.5f)
                {
                    extra = panParam * 2;
                }
            }

            if (channel == NGPackStorage.NGLoopModel.ChannelRequired.Left)
            {
                if (panParam > 0.5f)
                {
                    extra = 1-((panParam - 0.5f) * 2);
                }
            }


            // With the default volume of 0.75 and a centred pan, a sample of 1000 becomes 750. The
            // cast truncates toward zero, so -5 becomes -3.
            return (short) (left * effectorParams[0].CurrentValue * extra);
        }
    }
}
