/*
 * A placed copy of a module with its own id and controller parameter values.
 */
using System;
using System.Collections.Generic;

namespace selbevex.ProModels
{
    public class ProModuleInstance
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ModuleId { get; set; }

        public string InstanceName { get; set; }

        public List<ProParam> ControllerParams { get; set; } = new List<ProParam>();

        public ProModuleInstance()
        {

        }
        /// <summary>
        /// Copies each source controller parameter into a new `ProParam`, so editing an instance
        /// never alters `source`. The copied `Value` passes the [-1, 1] check again. `Inputs` and
        /// `Outputs` are not copied.
        /// </summary>
        public ProModuleInstance(ProModuleDetails source)
        {
            this.ModuleId = source.Id;
            this.InstanceName = source.Name;
            foreach(var inController in source.ControllerParams)
            {
                this.ControllerParams.Add(new ProParam() { Id = inController.Id, Name = inController.Name, Value = inController.Value });
            }
        }
    }
}
