using ModuleShared;

namespace SevenDaysModule
{
    /// <summary>
    /// Every Server field except the ones SevenDaysApp ignores is written to serverconfig.xml as a
    /// property under its own name, so the names are the game's property names and none may be null.
    /// </summary>
    public class SevenDaysConfig : SettingStore
    {
        public SevenDaysServerSettings Server = new SevenDaysServerSettings();
        public SevenDaysUpdateSettings Updates = new SevenDaysUpdateSettings();

        public class SevenDaysServerSettings : SettingSectionStore
        {
            /// <summary>
            /// Relative path; it is resolved against the working directory of the host process.
            /// </summary>
            public string SteamCMDPath = "./7dtd/";

            [ProvisionSetting("Server IP Binding", "IPAddress", "0.0.0.0")]
            [WebSetting("IP Binding", "Which IP address the server should listen on", ReadOnly: true, CustomFieldType: "IPAddress")]
            public string ServerIP = "0.0.0.0";

            [WebSetting("Max Players", "How many players may join the server.", Suffix: "players")]
            public int ServerMaxPlayerCount = 8;

            /// <summary>
            /// Set to WebServicePort - 2 each time the config is written.
            /// </summary>
            public int ControlPanelPort = 8080;

            [ProvisionSetting("Web Service Port", "TCPPort", 8082)]
            [WebSetting("Web Service Port", "The control panel listens two ports below this one.", ReadOnly: true, CustomFieldType: "TCPPort")]
            public int WebServicePort = 8082;

            [ProvisionSetting("Telnet Port", "TCPPort", 8081)]
            [WebSetting("Telnet Port", "The port the console connection is made on.", ReadOnly: true, CustomFieldType: "TCPPort")]
            public int TelnetPort = 8081;

            /// <summary>
            /// Written at each start: CustomTelnetPassword, or a new random one.
            /// </summary>
            public string TelnetPassword = "";

            [WebSetting("Telnet Password", "Leave blank to use a random password at each start.")]
            public string CustomTelnetPassword = "";

            [WebSetting("Hide Noise", "Hides repetitive server output from the console.")]
            public bool SuppressGarbage = true;

            [WebSetting("Restart On Failure", "Start the server again when it stops unexpectedly.")]
            public bool RestartOnFailure = true;
        }

        public class SevenDaysUpdateSettings : SettingSectionStore
        {
            [WebSetting("Use Experimental Beta", "Install the latest_experimental branch.")]
            public bool UseExperimentalBeta;

            [WebSetting("Install uMod", "Download and unpack uMod after each update.")]
            public bool InstallUMod;

            [WebSetting("uMod Download URL", "Where the uMod archive is downloaded from.")]
            public string UModDownloadURL = "";

            [WebSetting("uMod Compiler URL", "Where the uMod compiler is downloaded from.")]
            public string UModCompilerURL = "";
        }
    }
}
