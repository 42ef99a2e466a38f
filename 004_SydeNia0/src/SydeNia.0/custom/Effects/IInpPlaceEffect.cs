/*
 * Contract for effects that change one sample in place, identified by index, name and short code.
 */
namespace selbevex.AudioEngine.Effects.InPlaceEffects
{
    public interface IInPlaceEffect
    {
        void Process(ref short input);
        int GetIndex();
        string GetName();
        string GetShortCode();
    }
}
