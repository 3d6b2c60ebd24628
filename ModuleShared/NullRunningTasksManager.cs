/*
 * Supplies a task manager that keeps no tasks: CreateTask hands back a RunningTask tied to this
 * manager with the given name, description and flags and a new random Id, while lookups return
 * null and updates and removals do nothing.
 */
using System;

namespace ModuleShared;

public class NullRunningTasksManager : IRunningTasksManager
{
    public RunningTask CreateTask(string Name = "", string Description = "", bool Cancellable = false, bool Indeterminate = false, bool PrimaryTask = false, Guid? WithId = default, bool Hidden = false, bool DontPropagate = false)
    {
        return new(this)
        {
            Name = Name,
            Description = Description,
            Id = Guid.NewGuid(),
            IsCancellable = Cancellable,
            IsIndeterminate = Indeterminate,
            IsPrimaryTask = PrimaryTask
        };
    }

    public ActionResult DismissAll(Guid userId, bool otherUsers = false)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Tasks are never stored, so no Id is ever found.
    /// </summary>
    public RunningTask GetTaskByID(Guid Id)
    {
        return null;
    }

    public void PushTaskUpdates(RunningTask Task, bool RateLimit = false)
    {
        
    }

    public void RemoveTask(RunningTask Task)
    {
        
    }
}
