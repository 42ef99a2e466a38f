using selbevex.AudioEngine.Effects;

namespace dorvezo.Helpers.CSharpWavPack
{
    /// <summary>
    /// FFT pitch shift for SampleHelper: handed to the song's default pitch engine (FFTStretch)
    /// </summary>
    public static class PitchShifterHelpers
    {
        public static short[] PitchShift(short[] sample, float correction)
        {
            return PitchEngineManager.Get(PitchEngineManager.DefaultEngine).PitchShift(sample, correction);
        }
    }

    /// <summary>
    /// FFT pitch shift for SampleHelper.GetFitedDataNew: the same engine as PitchShifterHelpers
    /// </summary>
    public static class PitchShifterInternal
    {
        public static short[] PitchShift(short[] sample, float correction)
        {
            return PitchShifterHelpers.PitchShift(sample, correction);
        }
    }
}
