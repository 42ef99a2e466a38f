/*
 * One automation point: a value placed at a position in the lane.
 */
using System;

namespace selbevex.ProModels
{
    public class ProAutomationPointInstance
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public double Value { get; set; }
        public double Position { get; set; }
    }
}
