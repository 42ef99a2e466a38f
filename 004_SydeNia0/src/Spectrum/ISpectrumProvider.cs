namespace dorvezo.Screens.Sequencer.Spectrum
{
    /// <summary>
    /// Interface for providing FFT spectrum data.
    /// PCM is an internal detail and is NOT exposed through this interface.
    /// </summary>
    public interface ISpectrumProvider
    {
        /// <summary>
        /// Fills fftBuffer with magnitude data.
        /// PCM is consumed internally by the provider (DSP pipeline).
        /// </summary>
        /// <param name="fftBuffer">Output buffer for magnitudes.</param>
        /// <param name="context">Optional context (e.g. current playback position).</param>
        /// <returns>True if valid analysis data is available.</returns>
        bool GetFftData(float[] fftBuffer, object context);

        /// <summary>
        /// Returns the FFT bin index closest to the given frequency (Hz).
        /// </summary>
        int GetFftBandIndex(float frequency);
    }
}
