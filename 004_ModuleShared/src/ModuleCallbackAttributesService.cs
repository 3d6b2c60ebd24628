using System;

namespace ModuleShared
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ScheduleableTask : Attribute
    {
        /// <summary>
        /// A call with one argument binds here rather than to the two-parameter constructor,
        /// because C# prefers the overload that needs no default filled in. DisplayFormat then
        /// stays null.
        /// </summary>
        public ScheduleableTask(string Description = "") => this.Description = Description;

        /// <summary>
        /// Create a new scheduleable task that has a description and/or a format for how it will be displayed in the UI
        /// </summary>
        public ScheduleableTask(string Description, string DisplayFormat = null)
        {
            this.Description = Description;
            this.DisplayFormat = DisplayFormat;
        }

        /// <summary>
        /// The private setters mean these values can be given only through constructor arguments,
        /// not as named attribute arguments.
        /// </summary>
        public string Description { get; private set; }
        public string DisplayFormat { get; private set; }
    }

    /// <summary>
    /// AllowMultiple is left at its default of false, so a method can carry only one of these.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ScheduleCondition : Attribute
    {
        public ScheduleCondition(string Description = "") => this.Description = Description;

        public string Description { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Event)]
    public sealed class ScheduleableEvent : Attribute
    {
        public ScheduleableEvent(string Description = "") => this.Description = Description;

        public string Description { get; private set; }
    }
}
