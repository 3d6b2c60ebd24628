using System.Collections.Generic;

namespace ModuleShared
{
    /// <summary>Reusable default task spec for Add Task and composite triggers.</summary>
    public class DefaultScheduleSpec
    {
        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>When true, only match fields are hidden; EmitEvent shows a compare operator instead.</summary>
        public bool IsEventTrigger { get; set; }

        /// <summary>
        /// The arrays default to empty rather than null, so callers can enumerate them without null
        /// checks.
        /// </summary>
        public int[] MatchMinutes { get; set; } = [];
        public int[] MatchHours { get; set; } = [];
        public int[] MatchDays { get; set; } = [];
        public int[] MatchDaysOfMonth { get; set; } = [];
        public int[] MatchMonths { get; set; } = [];

        public IReadOnlyList<ScheduleEntryDefinition> Tasks { get; set; } = [];
    }
}
