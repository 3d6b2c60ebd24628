/*
 * Minimal task manager for console use. It hands out new RunningTask objects but keeps no record
 * of them, so lookups return null, updates and removals do nothing, and dismissing always reports
 * success.
 */
using ModuleShared;

namespace InstanceManagerCLI
{
#pragma warning disable S3881 // "IDisposable" should be implemented correctly
    class ConsoleTaskManager : IRunningTasksManager
#pragma warning restore S3881 // "IDisposable" should be implemented correctly
    {
        public RunningTask? CreateTask(string Name, string Description = "", bool Cancellable = false, bool Indeterminate = false, bool PrimaryTask = false, Guid? WithId = null, bool Hidden = false, bool DontPropagate = false)
        {
            // Only Name and Description are copied from the arguments, and each task gets a fresh
            // random Id; WithId and the flags are not used.
            return new RunningTask(this) { Name = Name, Description = Description, Id = Guid.NewGuid() };
        }

        public ActionResult DismissAll(Guid userId, bool otherUsers = false)
        {
            return ActionResult.Success;
        }

        public RunningTask? GetTaskByID(Guid Id)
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
}
