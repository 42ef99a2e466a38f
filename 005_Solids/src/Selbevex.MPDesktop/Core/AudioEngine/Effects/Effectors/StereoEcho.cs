/*
 * Declares an echo with per-channel mix and delay controls, registered under the name "Tick
 * Delay". `Process` returns each sample unchanged.
 */
using System.Linq;
using selbevex.AudioEngine;
using static selbevex.NGPackStorage;
using static selbevex.AudioEngine.Effects.Effectors.EffectorManager;

namespace selbevex.AudioEngine.Effects.Effectors
{
    public class StereoEcho : IEffector
    {
        private readonly EffectorParam[] effectorParams =
        {
            new EffectorParam("Left Mix", 3f/4, Microsoft.Xna.Framework.Color.Yellow),
            new EffectorParam("Right Mix", 3f/4,Microsoft.Xna.Framework.Color.Orange),
            new EffectorParam("Left Delay", 3f/16, Microsoft.Xna.Framework.Color.LightYellow),
            new EffectorParam("Right Delay", 1f/4, Microsoft.Xna.Framework.Color.DarkOrange)
        };

        /// <summary>
        /// `EffectorManager` keys effects by this string, so `GetEffector` must be given "Tick
        /// Delay", not the class name.
        /// </summary>
        public string GetName() => "Tick Delay";

        public EffectorParam[] GetParams() => effectorParams.ToArray();

        /// <summary>
        /// Valid indices are 0 to 3: left mix, right mix, left delay and right delay.
        /// </summary>
        public void SetParam(int param, float value) => effectorParams[param].CurrentValue = value;
        public float GetDefault(int param) => effectorParams[param].DefaultValue;
        public Microsoft.Xna.Framework.Color GetColor(int param) => effectorParams[param].Color;

        /// <summary>
        /// Keeps no delay line, so the delay values have no effect.
        /// </summary>
        public short Process(short left, NGLoopModel.ChannelRequired channel)
        {
            return left;
        }
    }
}
