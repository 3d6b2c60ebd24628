/*
 * Marks methods with a description. The longer constructor adds a category, a display format, two
 * failure-jump flags and the names of methods for availability, locked parameters and notices.
 * Only the names are stored; nothing here looks them up. All settings except JumpToIfFailure are
 * fixed after construction.
 */
using System;
namespace ModuleShared;

[AttributeUsage(AttributeTargets.Method)]
public sealed class ScheduleableTaskAttribute : Attribute {
    /// <summary>
    /// Leaves the category, format and delegate names null and both flags false.
    /// </summary>
    public ScheduleableTaskAttribute(string Description = "") => this.Description = Description;
    public ScheduleableTaskAttribute(string Description, string Category, string DisplayFormat = null, bool JumpForwardOnFailure = false, bool JumpTarget = false, string TaskAvailableDelegateName = null, string LockedParamsDelegateName = null, string TaskNoticeDelegateName = null) {
        this.Description = Description;
        this.Category = Category;
        this.DisplayFormat = DisplayFormat;
        this.JumpForwardOnFailure = JumpForwardOnFailure;
        // The JumpTarget argument is stored under a different name, JumpToIfFailure.
        JumpToIfFailure = JumpTarget;
        this.TaskAvailableDelegateName = TaskAvailableDelegateName;
        this.LockedParamsDelegateName = LockedParamsDelegateName;
        this.TaskNoticeDelegateName = TaskNoticeDelegateName;
    }

    public string Description { get; private set; }
    public string DisplayFormat { get; private set; }
    public bool JumpForwardOnFailure { get; private set; }

    public bool JumpToIfFailure { get; set; }
    public string Category { get; private set; }
    public string TaskAvailableDelegateName { get; private set; }
    public string LockedParamsDelegateName { get; private set; }
    public string TaskNoticeDelegateName { get; private set; }
}
