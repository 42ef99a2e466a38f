/*
 * A lane of automation points tied to one module parameter, identified by `ModuleId` and
 * `ParamId`, and drawn in its own colour.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace selbevex.ProModels
{
    public class ProAutomationLane
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public Guid ModuleId { get; set; }
        public Guid ParamId { get; set; }
        public Color LaneColor {get;set;}
        public List<ProAutomationPointInstance> Points { get; set; } = new List<ProAutomationPointInstance>();
    }
}
