/*
 * Declares a sealed attribute for methods only, carrying an optional description text.
 */
using System;

namespace ModuleShared
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ScheduleCondition : Attribute
    {
        public ScheduleCondition(string Description = "") => this.Description = Description;

        /// <summary>
        /// Set only by the constructor, so other code can only read it.
        /// </summary>
        public string Description { get; private set; }
    }
}
