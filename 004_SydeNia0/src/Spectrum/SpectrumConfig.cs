/*
 * Names the scaling choices: decibel, linear or square root.
 */
namespace dorvezo.Screens.Sequencer.Spectrum
{
    public enum ScalingStrategy
    {
        Decibel,
        Linear,
        Sqrt
    }
}
