using System;

namespace selbevex.ProModels
{
    /// <summary>
    /// Places a pattern on a timeline with a position, length, start offset and playback speed.
    /// `Id` defaults to `Guid.Empty`.
    /// </summary>
    public class ProPatternInstance
    {
        public Guid Id { get; set; }
        public Guid PatternId { get; set; }
        public double Position { get; set; }
        public double Length { get; set; }
        public double StartOffset { get; set; }
        public double PlaybackSpeed { get; set; }
    }
}
