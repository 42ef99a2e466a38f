/*
 * A song channel that links a machine to its patterns, their placed instances, automation lanes
 * and a wave bank. The three lists have no initializer and stay null until assigned.
 */
using System;
using System.Collections.Generic;

namespace selbevex.ProModels
{
    public class ProChannel
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid Parent { get; set; }

        public string Name { get; set; }
        public Guid MachineId { get; set; }
        public List<ProPattern> Patterns { get; set; }
        public List<ProPatternInstance> PatternInstances { get; set; }
        public List<ProAutomationLane> AutomationLanes { get; set; }
        public ProWaveBank WaveBank { get; set; }
    }
}
