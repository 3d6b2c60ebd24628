/*
 * Connects a game server module to its services: the constructor stores them and loads
 * SevenDaysConfig, Init builds the SevenDaysApp and its WebMethods, and PostInit obtains the
 * Steamcmdhelper feature and wires its events to that app. PostInit must follow Init, since its
 * handlers and final call use app. The one settings object supplies the SteamCMD working directory
 * and is the module's only setting store.
 */
using ModuleShared;
using steamcmdplugin;
using System.Collections.Generic;
using System.Threading.Tasks;
using static ModuleShared.StringExtensions;

namespace SevenDaysModule
{
    [AMPDependency("steamcmdplugin", "RCONPlugin")]
    public class ModuleMain : AppModule
    {

        internal ILogger log;
        internal IRunningTasksManager taskmgr;
        internal SevenDaysConfig settings;
        internal IConfigSerializer config;
        internal SupportedOS os;
        internal Steamcmdhelper steamcmd;
        internal SevenDaysApp app;
        internal IFeatureManager features;


        public ModuleMain(ILogger log, IConfigSerializer config, SupportedOS currentPlatform, IRunningTasksManager taskManager, IFeatureManager features)
        {
            this.log = log;
            taskmgr = taskManager;
            // Loading here means settings is ready before Init or PostInit read it.
            settings = config.Load<SevenDaysConfig>("", true);
            this.config = config;
            os = currentPlatform;
            this.features = features;
        }

        public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
        {
            app = new SevenDaysApp(this, taskmgr);
            Application = app;
            APIMethods = new WebMethods(app);
        }

        public override bool HasFrontendContent => true;

        public override void PostInit()
        {
            steamcmd = features.RequestFeature<Steamcmdhelper>();
            steamcmd.CurrentApp = steamcmd.GetAppInfo(294420);
            steamcmd.WorkingDirectory = settings.Server.SteamCMDPath;
            // The lambdas read the app field when they fire, so they reach the app Init created.
            steamcmd.SteamCMDConsoleOutput += (s, e) => app.InjectOutput("SteamCMD", e.Data);
            steamcmd.UpdateProgressChange += (s, e) =>
            {
                if (e.Finished)
                {
                    // InstallUmod runs on the thread pool, not the thread raising the event, and
                    // only once the update reports Finished.
                    Task.Run(app.InstallUmod);
                }
            };
            // By this call steamcmd already has its app info, working directory and handlers set.
            app.PostInit();
        }

        public override IEnumerable<SettingStore> SettingStores => Utilities.EnumerableFrom(settings);
    }
}
