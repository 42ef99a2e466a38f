/*
 * Registers under the name "Tick Delay" with four parameters: left and right mix (0.75 each) and
 * left and right delay (0.1875 and 0.25). Process returns each sample as given, so these values
 * are held and reported without affecting the sound.
 */
using System.Linq;
using Microsoft.Xna.Framework;

namespace selbevex.AudioEngine.Effects.Effectors
{
    public class StereoEcho : IEffector
    {
        /// <summary>
        /// SetParam, GetDefault and GetColor expect the positions 0 to 3 in this order; index 4 or
        /// higher throws.
        /// </summary>
        private readonly EffectorManager.EffectorParam[] effectorParams = new EffectorManager.EffectorParam[]
        {
            new EffectorManager.EffectorParam("Left Mix", 0.75f, Color.Yellow),
            new EffectorManager.EffectorParam("Right Mix", 0.75f, Color.Orange),
            new EffectorManager.EffectorParam("Left Delay", 0.1875f, Color.LightYellow),
            new EffectorManager.EffectorParam("Right Delay", 0.25f, Color.DarkOrange),
        };

        public string GetName()
        {
            return "Tick Delay";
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
            return left;
        }
    }
}
