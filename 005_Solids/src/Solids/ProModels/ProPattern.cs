/*
 * A pattern of notes and automation lanes. `Render` holds 16-bit samples, and `MadeDirty` is null
 * until something sets a time.
 */
using System;
using System.Collections.Generic;

namespace selbevex.ProModels
{
    public class ProPattern
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }

        public List<ProNoteInstance> Notes { get; set; } = new List<ProNoteInstance>();
        public List<ProAutomationLane> Lanes { get; set; } = new List<ProAutomationLane>();
        public short[] Render { get; set; }
        public DateTime? MadeDirty { get; set; } = null;
    }
}
