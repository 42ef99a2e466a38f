/*
 * Contract for stretching a sample array to a target length and for shifting its pitch by an
 * adjustment value.
 */
namespace selbevex.AudioEngine.Effects
{
    public interface IPitchEngine
    {
        short[] Stretch(short[] sample, int desiredLength);

        short[] PitchShift(short[] sample, float adjust);
    }
}
