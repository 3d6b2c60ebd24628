using System;
using System.Collections.Generic;
using System.Linq;

namespace ModuleShared {
    /// <summary>
    /// A schedule item definition, which defines how to run a method when this condition is met
    /// </summary>
    public class ScheduleEntryDefinition {
        /// <summary>
        /// The unique id of the scheduled item
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// Gets or sets the name of the task method.
        /// </summary>
        /// <value>
        /// The name of the task method.
        /// </value>
        public string TaskMethodName { get; set; }
        /// <summary>
        /// A mapping of method params and values
        /// </summary>
        public Dictionary<string, string> ParameterMapping { get; set; }
        /// <summary>
        /// What to do when this task errors
        /// </summary>
        public ScheduleErrorBehaviour ErrorBehaviour { get; set; }
        /// <summary>
        /// Gets or sets the state of the enabled.
        /// </summary>
        /// <value>
        /// The state of the enabled.
        /// </value>
        public ScheduleEnabledState EnabledState { get; set; } = ScheduleEnabledState.Enabled;
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ScheduleEntryDefinition"/> is locked.
        /// </summary>
        /// <value>
        ///   <c>true</c> if locked; otherwise, <c>false</c>.
        /// </value>
        public bool Locked { get; set; }
        /// <summary>
        /// Gets or sets the createdby.
        /// </summary>
        /// <value>
        /// The createdby.
        /// </value>
        public Guid? CreatedBy { get; set; }
        /// <summary>
        /// Gets or sets the order.
        /// </summary>
        /// <value>
        /// The order.
        /// </value>
        public int Order { get; set; }
        /// <summary>Wait for the task instance to fully exist and complete before moving to the next task.</summary>
        public bool WaitForComplete { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [last execute error].
        /// </summary>
        /// <remarks>For instance startup tasks such as BackupTask, Server being stopped is not an error</remarks>
        /// <value>
        ///   <c>true</c> if [last execute error]; otherwise, <c>false</c>.
        /// </value>
        public bool LastExecuteError { get; set; }
        /// <summary>
        /// Gets or sets the last error reason.
        /// </summary>
        /// <value>
        /// The last error reason.
        /// </value>
        public string LastErrorReason { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Throws if ParameterMapping is null, because Select is called on it directly.
            return TaskMethodName + " " + string.Join(",", this.ParameterMapping.Select(kvp => kvp.Key + ": " + kvp.Value));
        }
    }
}
