/*
 * Declares a flanger with Wet Mix and Distance controls, but `Process` returns each sample
 * unchanged, so neither control affects the sound.
 */
using System.Linq;
using selbevex.AudioEngine;
using static selbevex.NGPackStorage;
using static selbevex.AudioEngine.Effects.Effectors.EffectorManager;

namespace selbevex.AudioEngine.Effects.Effectors
{
    public class Flanger : IEffector
    {
        private readonly EffectorParam[] effectorParams =
        {
            new EffectorParam("Wet Mix", 0.5f, Microsoft.Xna.Framework.Color.LightGreen),
            new EffectorParam("Distance", 1f, Microsoft.Xna.Framework.Color.Cyan)
        };
        public string GetName() => "Flanger";
        /// <summary>
        /// Returns a new array that holds the same parameter objects, so setting `CurrentValue` on
        /// them changes this effector.
        /// </summary>
        public EffectorParam[] GetParams() => effectorParams.ToArray();
        /// <summary>
        /// The index is not range-checked; an index outside 0 to 1 throws
        /// `IndexOutOfRangeException`.
        /// </summary>
        public void SetParam(int param, float value) => effectorParams[param].CurrentValue = value;
        public float GetDefault(int param) => effectorParams[param].DefaultValue;
        public Microsoft.Xna.Framework.Color GetColor(int param) => effectorParams[param].Color;
        public short Process(short left, NGLoopModel.ChannelRequired channel)
        {
            return left;
        }
    }
}
