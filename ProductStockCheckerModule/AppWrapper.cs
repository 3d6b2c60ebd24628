/*
 * Presents the module to the host as an application, but none of its lifecycle or console
 * operations are supported. Each of Kill, Restart, Stop, Update, WriteLine, Sleep and Start throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ModuleShared;

namespace ProductStockCheckerModule
{
    public class AppWrapper : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasSimpleUserList, IHasWriteableConsole
    {
        public string ApplicationName => "Product Stock Checker";
        public string ModuleName => "PSCMonitor";
        public override string ModuleAuthor => "CaldaNix Limited";
        public string BaseDirectory { get; set; }

        public AppWrapper(): base(null)
        {
        }

        public void Kill()
        {
            throw new NotSupportedException();
        }

        public void Restart()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Because Sleep and Start are async, their exception is captured in the returned task and
        /// only surfaces when a caller awaits it; the other methods throw at the call.
        /// </summary>
        public async Task<ActionResult> Sleep()
        {
            throw new NotSupportedException();
        }

        public void Stop()
        {
            throw new NotSupportedException();
        }

        public RunningTask Update()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Nothing in this class raises these events, so the user list stays as declared: empty,
        /// with MaxUsers 0.
        /// </summary>
        public event EventHandler<UserEventArgs> UserJoins;
        public event EventHandler<UserEventArgs> UserLeaves;
        public int MaxUsers => 0;
        public List<SimpleUser> Users { get; } = new List<SimpleUser>();

        public void WriteLine(string message)
        {
            throw new NotSupportedException();
        }

        public async Task<ActionResult> Start()
        {
            throw new NotSupportedException();
        }
    }
}
