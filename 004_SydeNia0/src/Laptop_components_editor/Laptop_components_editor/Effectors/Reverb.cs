/*
 * Registers as the "Reverb" effector with Wet Mix (default 0.25) and Distance (default 0.05).
 * Process hands every sample back unchanged, so the settings only supply values, defaults and
 * colours.
 */
using System.Linq;
using Microsoft.Xna.Framework;

namespace selbevex.AudioEngine.Effects.Effectors
{
    public class Reverb : IEffector
    {
        private readonly EffectorManager.EffectorParam[] effectorParams = new EffectorManager.EffectorParam[]
        {
            new EffectorManager.EffectorParam("Wet Mix", 0.25f, Color.LightGreen),
            new EffectorManager.EffectorParam("Distance", 0.05f, Color.Cyan),
        };

        public string GetName()
        {
            return "Reverb";
        }

        public EffectorManager.EffectorParam[] GetParams()
        {
            // Returns a new array that holds the same parameter objects, so callers can modify
            // them.
            return effectorParams.ToArray();
        }

        public void SetParam(int param, float value)
        {
            // Index 0 is Wet Mix and 1 is Distance; any other index throws
            // IndexOutOfRangeException.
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
