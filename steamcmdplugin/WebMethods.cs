/*
 * Exposes three JSON web methods that hand Steam credentials, a Steam Guard code or a Steam Guard
 * cancellation to the Steamcmdhelper instance given at construction. Each method requires the
 * Core.AppManagement.UpdateApplication permission.
 */
using ModuleShared;

namespace steamcmdplugin
{
    class WebMethods : WebMethodsBase
    {
        readonly IRunningTasksManager taskMgr;

        readonly ILogger log;

        readonly Steamcmdhelper app;

        public WebMethods(IRunningTasksManager taskMgr, ILogger log, Steamcmdhelper app)
        {
            this.taskMgr = taskMgr;
            this.log = log;
            this.app = app;
        }

        [JSONMethod]
        [RequiresPermissions("Core.AppManagement.UpdateApplication")]
        public void SteamUsernamePassword(string username, string password)
        {
            // Both values are assigned as given, with no checks here.
            app.Username = username;
            app.Password = password;
        }

        [JSONMethod]
        [RequiresPermissions("Core.AppManagement.UpdateApplication")]
        public void SteamGuardCode(string code)
        {
            app.SendSteamGuardCode(code);
        }

        [JSONMethod]
        [RequiresPermissions("Core.AppManagement.UpdateApplication")]
        public void CancelSteamGuard()
        {
            app.CancelSteamGuard();
        }
    }
}
