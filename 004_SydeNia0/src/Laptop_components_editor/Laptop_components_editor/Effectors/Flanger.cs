/*
 * Registers as the "Flanger" effector with the parameters Wet Mix (default 0.5) and Distance
 * (default 1). Process returns each sample unchanged, so the parameters are stored and reported
 * but do not change the audio.
 */
using System.Linq;
using CSCore.DSP;
using Microsoft.Xna.Framework;

namespace selbevex.AudioEngine.Effects.Effectors
{
    public class Flanger : IEffector
    {
        private readonly EffectorManager.EffectorParam[] effectorParams = new EffectorManager.EffectorParam[]
        {
            new EffectorManager.EffectorParam("Wet Mix", 0.5f, Color.LightGreen),
            new EffectorManager.EffectorParam("Distance", 1f, Color.Cyan),
        };

        public string GetName()
        {
            return "Flanger";
        }

        public EffectorManager.EffectorParam[] GetParams()
        {
            // Copies the array but not the EffectorParam objects, so changing an entry's
            // CurrentValue through the copy changes this effector.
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
