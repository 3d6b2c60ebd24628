/*
 * Declares the module's saved settings in two sections, Config and Gameplay, whose attributes give
 * each field a label and, for most fields, a launch-argument Tag. ForestServerApp.SetupProcess
 * turns every tagged value that is not blank into a command-line argument. Untagged fields such as
 * EnableVAC and SteamCMDPath are read directly by the app and module code instead.
 */
using ModuleShared;

namespace TheForestModule
{
	public class ForestServerConfig : SettingStore
	{
		/// <summary>
		/// Written into the command line by name, so an InitType of Continue becomes -inittype
		/// "Continue".
		/// </summary>
		[WriteAsString]
		public enum InitTypes
		{
			New,
			Continue
		}

		[WriteAsString]
		public enum Difficulty
		{
			Peaceful,
			Normal,
			Hard,
		}

		public class ServerConfig : SettingSectionStore
		{
			/// <summary>
			/// Has no Tag, so it never reaches the command line.
			/// </summary>
			[WebSetting( Name: "Install Oxide Mod", Description: "Auto-installs the Oxide mod when the server is updated" )]
			public bool InstallOxide = false;

			/// <summary>
			/// The Tag is used as the launch-argument key, so changing it changes the command
			/// line the server receives.
			/// </summary>
			[WebSetting( Name: "Init Type", Tag: "inittype" )]
			public InitTypes InitType = InitTypes.New;

			/// <summary>
			/// Serves as BaseDirectory, as the SteamCMD working directory and as the root of the
			/// install path.
			/// </summary>
			public string SteamCMDPath = "./TheForest/";

			[StringSelectionSource( typeof( SelectionSources ), nameof( SelectionSources.IPSelectionSource ), false, false )]
			[ProvisionSetting( "Server IP Binding", CustomFieldType: "IPAddress", DefaultValue: "0.0.0.0" )]
			[WebSetting( "Server IP Binding", "", true, "serverip", "IPAddress" )]
			public string IPBinding = "0.0.0.0";

			/// <summary>
			/// The port tags do not start with a dash, so the default is sent as -servergameport
			/// "27015".
			/// </summary>
			[WebSetting( "Game Port", "", true, "servergameport", "", "", false, "", "UDP" )]
			[ProvisionSetting( "Game Port", CustomFieldType: "UDPPort", DefaultValue: 27015 )]
			[RelatedSetting( nameof( IPBinding ) )]
			public int ServerGamePort = 27015;

			[WebSetting( "Steam Port", "", true, "serversteamport", "", "", false, "", "TCP" )]
			[ProvisionSetting( "Server Steam Port", CustomFieldType: "TCPPort", DefaultValue: 8766 )]
			public int ServerSteamPort = 8766;

			[WebSetting( "Query Port", "", true, "serverqueryport", "", "", false, "", "UDP" )]
			[ProvisionSetting( "Query Port", CustomFieldType: "UDPPort", DefaultValue: 27016 )]
			public int ServerQueryPort = 27016;

			/// <summary>
			/// Empty by default. The blank-value filter in SetupProcess leaves it off the command
			/// line, as it does the passwords and the Steam account, until a value is set.
			/// </summary>
			[WebSetting( Name: "Server Name", Tag: "servername" )]
			public string ServerName = "";

			/// <summary>
			/// Also supplies ForestServerApp.MaxUsers.
			/// </summary>
			[WebSetting( Name: "Max Players", Tag: "serverplayers" )]
			[ProvisionSetting( "Maximum Players", DefaultValue: 8 )]
			public int ServerPlayers = 8;

			[WebSetting( Name: "Server Password", Tag: "serverpassword", CustomFieldType: "Password", Description: "Require a password for players to join" )]
			[StoreEncrypted( false )]
			public string ServerPassword = "";

			[WebSetting( Name: "Server Admin Password", Tag: "serverpassword_admin", CustomFieldType: "Password" )]
			[StoreEncrypted( false )]
			public string ServerAdminPassword = "";

			[WebSetting( Name: "Server Steam Account", Tag: "serversteamaccount" )]
			public string ServerSteamAccount = "";

			/// <summary>
			/// Has no Tag; SetupProcess adds -enableVAC itself when this is true.
			/// </summary>
			[WebSetting( Name: "Enable VAC Anti-Cheat" )]
			public bool EnableVAC = true;

			[WebSetting( Name: "Server save interval", Description: "How often in minutes the server should save changes to disk", Tag: "serverautosaveinterval" )]
			public int ServerAutoSaveInterval = 15;

			/// <summary>
			/// The default is sent as -slot "1".
			/// </summary>
			[WebSetting( Name: "Save Slot", Tag: "slot" )]
			public int SaveSlot = 1;
		}

		/// <summary>
		/// Every field here except GameDifficulty has a Tag that starts with a dash, so each is
		/// passed as a bare flag.
		/// </summary>
		public class GameplayConfig : SettingSectionStore
		{
			/// <summary>
			/// A stored false is left out of the tagged values, so only true adds the flag.
			/// </summary>
			[WebSetting( Name: "Vegan Mode", Description: "Disables enemies", Tag: "-veganmode" )]
			public bool VeganMode = false;

			[WebSetting( Name: "Vegetarian Mode", Description: "Disables enemies during the daytime", Tag: "-vegetarianmode" )]
			public bool VegetarianMode = false;

			[WebSetting( Name: "No building destruction", Description: "Prevents buildings from being damaged by players or enemies", Tag: "-nobuildingdestruction" )]
			public bool NoDestruction = false;

			[WebSetting( Name: "Trees grow while sleeping", Tag: "-treeregrowmode" )]
			public bool TreeGrowMode = false;

			[WebSetting( Name: "Allow Cheats", Description: "Allow clients to use the development console (Use with caution!)", Tag: "-allowcheats" )]
			public bool AllowCheats = false;

			[WebSetting( Name: "Reset Holes", Description: "Reset all existing floor holes when loading a save", Tag: "-resetholesmode" )]
			public bool ResetHoles = false;

			[WebSetting( Name: "Allow enemies in creative", Tag: "-allowenemiescreative" )]
			public bool EnemiesCreative = false;

			[WebSetting( Name: "Realistic Player Damage", Tag: "-realisticPlayerDamage" )]
			public bool RealisticPlayerDamage = false;

			/// <summary>
			/// The default is sent as -difficulty "Normal".
			/// </summary>
			[WebSetting( Name: "Difficulty", Tag: "difficulty" )]
			public Difficulty GameDifficulty = Difficulty.Normal;
		}

		/// <summary>
		/// ForestServerApp reads these sections directly through settings.Config.
		/// </summary>
		public ServerConfig Config = new();
		public GameplayConfig Gameplay = new();
	}
}
