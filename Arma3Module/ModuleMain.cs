/*
 * Module entry point that loads settings, creates the Arma3App with its web methods and, after
 * startup, connects the steamcmd feature. Init has to run before PostInit, which needs both the
 * app and the feature.
 */
using ModuleShared;
using steamcmdplugin;

namespace Arma3Module
{
    [AMPDependency("steamcmdplugin", "RCONPlugin")]
    public class ModuleMain : AppModule, IUpdateInterval
    {
        public ILogger log;

        public IRunningTasksManager taskmgr;
        public Arma3Config settings;
        public IConfigSerializer config;
        public SupportedOS os;
        public Steamcmdhelper steamcmd;
        Arma3App app;
        public IFeatureManager features;

        public ModuleMain(ILogger log, IConfigSerializer config, IPlatformInfo currentPlatform, IRunningTasksManager taskManager, IFeatureManager features)
        {
            this.log = log;
            taskmgr = taskManager;
            // Settings are loaded once here and shared by reference with the app through this
            // module.
            settings = config.Load<Arma3Config>();
            this.config = config;
            os = currentPlatform.OS;
            this.features = features;

        }
        public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
        {
            app = new Arma3App(this);
            Application = app;
            APIMethods = new WebMethods(app);
        }

        public override bool HasFrontendContent => false;

        #region Implementing Update Interval
        public override void PostInit()
        {
            // The steamcmd helper is set before app.PostInit, which uses it, and its console
            // output is shown under the SteamCMD source.
            steamcmd = features.RequestFeature<Steamcmdhelper>();
            steamcmd.WorkingDirectory = settings.Arma3.SteamCMDPath;
            steamcmd.SteamCMDConsoleOutput += (s, e) => app.InjectOutput("SteamCMD", e.Data);

            app.PostInit();
        }
        /// <summary>
        /// Each tick pings RCON twice, 30 seconds apart, in a background task that the caller does
        /// not wait for.
        /// </summary>
        public void Tick(object sender, EventArgs e)
        {
            _ = Task.Run(async () =>
            {
                await app.Ping();
                await Task.Delay(30 * 1000);
                await app.Ping();
            });
        }
        #endregion
        public override IEnumerable<SettingStore> SettingStores => new[]{
            settings
        };
    }
}
