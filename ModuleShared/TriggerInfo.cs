using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ModuleShared {
    /// <summary>
    /// Class for reporting information about a particular trigger
    /// </summary>
    public class TriggerInfo {
        /// <summary>
        /// The id for refrencing this trigger
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// The type of this trigger
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// Description of how this trigger works
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Registered events this trigger can emit
        /// </summary>
        public IEnumerable<string> Emits { get; set; }
        /// <summary>
        /// Curated built-in tasks for Add Task (from ITrigger.DefaultTaskSpecs).
        /// </summary>
        public IEnumerable<ScheduleEntryDefinition> Tasks { get; set; }
        /// <summary>
        /// Legacy comma-separated built-in task names (method name or friendly name).
        /// </summary>
        public String TriggerType { get; set; }
        /// <summary>
        /// State of this trigger
        /// </summary>
        public ScheduleEnabledState EnabledState { get; set; }
        /// <summary>
        /// The last time this trigger ran
        /// </summary>
        public DateTime? LastRun { get; set; }
    }
}
