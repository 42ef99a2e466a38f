/*
 * Describes a module type: its input, output and controller parameter lists, all starting empty,
 * plus creator, name and `ModuleType`.
 */
using System;
using System.Collections.Generic;

namespace selbevex.ProModels
{
    public class ProModuleDetails
    {
        public Guid Id { get; set; }
        public List<ProParam> Inputs { get; set; } = new List<ProParam>();
        public List<ProParam> Outputs { get; set; } = new List<ProParam>();
        public List<ProParam> ControllerParams { get; set; } = new List<ProParam>();

        public string Creator { get; set; }

        public string Name { get; set; }

        public ModuleType Type { get; set; }
    }
}
