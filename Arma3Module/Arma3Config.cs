/*
 * Holds the Arma 3 settings that the app reads at install, config generation and launch time, as
 * one nested section of a setting store. Attributes on each field describe how it is shown and
 * edited in the web panel and, for some fields, provisioning defaults and port reservation. Values
 * are read live by Arma3App, so a change applies at the next start or, for the generated server
 * config, only when that file does not yet exist.
 */
using ModuleShared;

namespace Arma3Module
{
    public class Arma3Config : SettingStore
    {
        public Arma3Settings Arma3 = new Arma3Settings();

        public class Arma3Settings : SettingSectionStore
        {
            /// <summary>
            /// Base folder for steamcmd and the install, which goes in its 233780 subfolder; it has
            /// no web setting of its own.
            /// </summary>
            public string SteamCMDPath = "./arma3/";

            [ProvisionSetting("Server IP Binding", "IPAddress", "0.0.0.0")]
            [StringSelectionSource(typeof(SelectionSources), "IPSelectionSource", false, false)]
            [WebSetting("IP Binding", "Which IP address the ARMA 3 server should listen on", ReadOnly: true, CustomFieldType: "IPAddress")]
            public string IPBinding = "0.0.0.0";

            /// <summary>
            /// The RCON port default of 2307 lies five above this game port.
            /// </summary>
            [ProvisionSetting("Game Port", "UDPPort", 2302)]
            [WebSetting("Game port", "Which port address the ARMA 3 server should listen on", ReadOnly: true, CustomFieldType: "UDPPort", Suffix: "UDP")]
            [RelatedSetting(nameof(IPBinding))]
            [ReservedPortRange(ReservationMode.ReserveRelativeRange)]
            public int Port = 2302;

            [ProvisionSetting("RCON Port", "UDPPort", 2307)]
            [WebSetting("RCON port", "Which port address the ARMA 3 server should listen on", ReadOnly: true, CustomFieldType: "UDPPort", Suffix: "UDP")]
            public int RConPort = 2307;

            [ProvisionSetting("Player Limit", null, 40)]
            [WebSetting("Player Limit", "The maximum number of players that may connect to the server.", Suffix: "players")]
            public int PlayerLimit = 40;

            /// <summary>
            /// Written into CONFIG_server.cfg only when that file is first generated.
            /// </summary>
            [WebSetting("Admin Password", "The password used to administer the game via the ARMA 3 client.", CustomFieldType: "Password")]
            [StoreEncrypted(false)]
            public string AdminPassword = "";

            /// <summary>
            /// Joined with ';' into -servermod; entries containing a double quote are skipped.
            /// </summary>
            [WebSetting("Server Mods List", "Which mods to load (server side only)")]
            public List<string> ServerMods = new List<string>();

            [WebSetting("Mods List", "Which mods to load (server and client)")]
            public List<string> Mods = new List<string>();

            [WebSetting("Server Name", "The name of your server to show in server lists.")]
            public string ServerName = "ARMA3 Server - Powered by AMP.";

            /// <summary>
            /// Split on the platform newline, with each line becoming one quoted MOTD entry in the
            /// generated config.
            /// </summary>
            [WebSetting("MOTD", "Player welcome message.", CustomFieldType: "Textarea")]
            public string Motd = "Welcome to ARMA 3" + System.Environment.NewLine + "Powered by AMP";

            [WebSetting("Message Delay", "Number of seconds between each line of the MOTD")]
            public int MotdDelay = 5;

            [WebSetting("Enable Voice Chat", "If enabled, players will be able to use in-game voice chat")]
            public bool EnableVoiceChat = true;

            [WebSetting("Start mission immediately (autoinit)", "Begin the mission immediately instead of waiting for players to join")]
            public bool AutoInit;

            [WebSetting("Custom Arguments", "User arguments to be added to the end of the arguments list for the server.")]
            public string CustomOpts = "";

            [WebSetting("Use 64 Bit Server", "For larger servers with many players or using larger maps.")]
            public bool Use64Bit = true;

            /// <summary>
            /// Milliseconds awaited before RCON setup; a further fixed 15 seconds follows before
            /// connecting.
            /// </summary>
            [WebSetting("RCON connection delay (ms)", "How long AMP should wait before attempting to connect to RCON. Due to a bug in ARMA, connecting too early will cause subsequent attempts to fail.")]
            public int RCONConnectionDelay = 15000;
        }
    }
}
