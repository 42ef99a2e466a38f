namespace selbevex.Screens.Sequencer.Spectrum
{
    /// <summary>
    /// Interface for components that can provide FFT spectrum data
    /// Part of the visual spectrum analyzer system
    /// </summary>
    public interface ISpectrumProvider
    {
        /// <summary>
        /// Gets FFT data from the provider's current context
        /// </summary>
        /// <param name="fftBuffer">Buffer to write FFT data to</param>
        /// <param name="context">Provider-specific context (Sound, ISongElement, etc.)</param>
        /// <returns>True if data was successfully retrieved, false otherwise</returns>
        bool GetFftData(float[] fftBuffer, object context);

        /// <summary>
        /// Gets the FFT band index for a specific frequency
        /// </summary>
        /// <param name="frequency">Target frequency in Hz</param>
        /// <returns>Band index (0 to FFT_SIZE/2-1)</returns>
        int GetFftBandIndex(float frequency);
    }

    /// <summary>
    /// Scaling strategies for converting FFT magnitudes to visual heights
    /// </summary>
    public enum ScalingStrategy
    {
        /// <summary>Logarithmic decibel scaling - matches human hearing</summary>
        Decibel,

        /// <summary>Linear scaling - direct magnitude mapping</summary>
        Linear,

        /// <summary>Square root scaling - performance optimized</summary>
        Sqrt
    }
}
