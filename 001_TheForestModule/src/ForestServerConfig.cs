using ModuleShared;

namespace TheForestModule
{
	/// <summary>
	/// The fields here are read through their attributes. Any tagged field with a non-blank value
	/// can become a launch argument.
	/// </summary>
	public class ForestServerConfig : SettingStore
	{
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
			/// Only the stored flag exists here. The install step it triggers does nothing yet.
			/// </summary>
			[WebSetting( Name = "Install Oxide Mod", Description = "Auto-installs the Oxide mod when the server is updated" )]
			public bool InstallOxide = false;

			/// <summary>
			/// The FieldName is used as the launch-argument key, so changing it changes the command
			/// line the server receives.
			/// </summary>
			[WebSetting( Name = "Init Type", FieldName = "inittype" )]
			public InitTypes InitType = InitTypes.New;

			/// <summary>
			/// Used both as the SteamCMD working directory and as the root of the install path.
			/// </summary>
			public string SteamCMDPath = "./TheForest/";

			/// <summary>
			/// The IP, port and player fields are offered when a server is provisioned. The
			/// defaults in the attributes match the field initialisers, and the two should be kept
			/// in step.
			/// </summary>
			[StringSelectionSource( typeof( SelectionSources ), nameof( SelectionSources.IPSelectionSource ), false, false )]
			[ProvisionSetting( "Server IP Binding", ProvisionFieldType = "IPAddress", DefaultValue = "0.0.0.0" )]
			[WebSetting( "Server IP Binding", "", true, "serverip", "IPAddress" )]
			public string IPBinding = "0.0.0.0";

			[WebSetting( "Game Port", "", true, "servergameport", "", "", false, "", "UDP" )]
			[ProvisionSetting( "Game Port", ProvisionFieldType = "UDPPort", DefaultValue = 27015 )]
			[RelatedSetting( nameof( IPBinding ) )]
			public int ServerGamePort = 27015;

			[WebSetting( "Steam Port", "", true, "serversteamport", "", "", false, "", "TCP" )]
			[ProvisionSetting( "Server Steam Port", ProvisionFieldType = "TCPPort", DefaultValue = 8766 )]
			public int ServerSteamPort = 8766;

			[WebSetting( "Query Port", "", true, "serverqueryport", "", "", false, "", "UDP" )]
			[ProvisionSetting( "Query Port", ProvisionFieldType = "UDPPort", DefaultValue = 27016 )]
			public int ServerQueryPort = 27016;

			[WebSetting( Name = "Server Name", FieldName = "servername" )]
			public string ServerName = "";

			[WebSetting( Name = "Max Players", FieldName = "serverplayers" )]
			[ProvisionSetting( "Maximum Players", DefaultValue = 8 )]
			public int ServerPlayers = 8;

			/// <summary>
			/// The stored value is passed on the command line, so it is written without encryption.
			/// </summary>
			[WebSetting( Name = "Server Password", FieldName = "serverpassword", Type = "Password", Description = "Require a password for players to join" )]
			[StoreEncrypted( false )]
			public string ServerPassword = "";

			[WebSetting( Name = "Server Admin Password", FieldName = "serverpassword_admin", Type = "Password" )]
			[StoreEncrypted( false )]
			public string ServerAdminPassword = "";

			[WebSetting( Name = "Server Steam Account", FieldName = "serversteamaccount" )]
			public string ServerSteamAccount = "";

			[WebSetting( Name = "Enable VAC Anti-Cheat" )]
			public bool EnableVAC = true;

			/// <summary>
			/// The value is in minutes.
			/// </summary>
			[WebSetting( Name = "Server save interval", Description = "How often in minutes the server should save changes to disk", FieldName = "serverautosaveinterval" )]
			public int ServerAutoSaveInterval = 15;

			[WebSetting( Name = "Save Slot", FieldName = "slot" )]
			public int SaveSlot = 1;
		}

		/// <summary>
		/// FieldNames that start with '-' are passed as bare flags whenever their value is not
		/// blank.
		/// </summary>
		public class GameplayConfig : SettingSectionStore
		{
			/// <summary>
			/// A stored false is left out of the tagged values, so only true adds the flag.
			/// </summary>
			[WebSetting( Name = "Vegan Mode", Description = "Disables enemies", FieldName = "-veganmode" )]
			public bool VeganMode = false;

			[WebSetting( Name = "Vegetarian Mode", Description = "Disables enemies during the daytime", FieldName = "-vegetarianmode" )]
			public bool VegetarianMode = false;

			[WebSetting( Name = "No building destruction", Description = "Prevents buildings from being damaged by players or enemies", FieldName = "-nobuildingdestruction" )]
			public bool NoDestruction = false;

			[WebSetting( Name = "Trees grow while sleeping", FieldName = "-treeregrowmode" )]
			public bool TreeGrowMode = false;

			[WebSetting( Name = "Allow Cheats", Description = "Allow clients to use the development console (Use with caution!)", FieldName = "-allowcheats" )]
			public bool AllowCheats = false;

			[WebSetting( Name = "Reset Holes", Description = "Reset all existing floor holes when loading a save", FieldName = "-resetholesmode" )]
			public bool ResetHoles = false;

			[WebSetting( Name = "Allow enemies in creative", FieldName = "-allowenemiescreative" )]
			public bool EnemiesCreative = false;

			[WebSetting( Name = "Realistic Player Damage", FieldName = "-realisticPlayerDamage" )]
			public bool RealisticPlayerDamage = false;

			/// <summary>
			/// WriteAsString on the enum stores its name, for example "Normal", rather than a
			/// number.
			/// </summary>
			[WebSetting( Name = "Difficulty", FieldName = "difficulty" )]
			public Difficulty GameDifficulty = Difficulty.Normal;
		}

		public ServerConfig Config = new();
		public GameplayConfig Gameplay = new();
	}
}
