/*
 * Defines the per-sample effect contract: a name, indexed parameters with defaults and colours,
 * and Process, which maps one 16-bit sample on a given channel to a new one.
 */
using selbevex.AudioEngine.Effects.Effectors;
using static selbevex.NGPackStorage;
using Microsoft.Xna.Framework;

namespace selbevex.AudioEngine.Effects.Effectors
{
    public interface IEffector
    {
        string GetName();
        EffectorManager.EffectorParam[] GetParams();
        void SetParam(int param, float value);
        short Process(short input, NGLoopModel.ChannelRequired channel);

        float GetDefault(int param);

        Color GetColor(int param);
    }
}
