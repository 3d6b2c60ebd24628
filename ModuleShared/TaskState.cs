/*
 * Task states with fixed numeric values; UserActionRequired and TimedOut sit apart at 100 and 254.
 */
namespace ModuleShared;

public enum TaskState
{
    Running = 0,
    Waiting = 1,
    Queued = 2,
    Failed = 3,
    Finished = 4,
    PendingCancellation = 5,
    Cancelled = 6,
    Acknowledged = 7,
    UserActionRequired = 100,
    TimedOut = 254,
}
