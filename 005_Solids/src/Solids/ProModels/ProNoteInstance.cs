/*
 * One note in a pattern: MIDI note number, velocity, start position and length.
 */
using System;

namespace selbevex.ProModels
{
    public class ProNoteInstance
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public uint MidiNote { get; set; }
        public double Velocity { get; set; }
        public double Position { get; set; }
        public double Length { get; set; }
    }
}
