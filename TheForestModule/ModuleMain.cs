/*
 * The host builds this module with its services. The constructor loads the saved settings, Init
 * creates the server wrapper, and PostInit gets the SteamCMD helper and then calls the wrapper's
 * PostInit.
 */
using ModuleShared;
using steamcmdplugin;

namespace TheForestModule
{
	[AMPDependency( "steamcmdplugin" )]
	public class ModuleMain : AppModule
	{
		internal ILogger log;
		internal IRunningTasksManager taskmgr;
		internal ForestServerConfig settings;
		internal IConfigSerializer config;
		internal SupportedOS os;
		internal Steamcmdhelper steamcmd;
		internal ForestServerApp app;

		internal IFeatureManager features;

		public ModuleMain ( ILogger log, IConfigSerializer config, SupportedOS currentPlatform, IRunningTasksManager taskManager, IFeatureManager features )
		{
			this.log = log;
			taskmgr = taskManager;
			settings = config.Load<ForestServerConfig>()!;
			this.config = config;
			os = currentPlatform;
			this.features = features;
		}

		public override void Init ( out IApplicationWrapper Application, out WebMethodsBase? APIMethods )
		{
			app = new ForestServerApp( this );
			Application = app;
			APIMethods = null;
		}

		public override void PostInit ()
		{
			// The helper must be set before app.PostInit below, which subscribes to it.
			steamcmd = features.RequestFeature<Steamcmdhelper>();

			steamcmd.CurrentApp = steamcmd.GetAppInfo( 556450 );
			steamcmd.WorkingDirectory = settings.Config.SteamCMDPath;

			// SteamCMD output appears in the server console under the source SteamCMD.
			steamcmd.SteamCMDConsoleOutput += ( s, e ) =>
			{
				app.InjectOutput( "SteamCMD", e.Data );
			};

			app.PostInit();
		}

		public override IEnumerable<SettingStore> SettingStores => [ settings ];
	}
}
