/*
 * Holds the game server's user-editable settings in one section, ServerSettings, with defaults set
 * by its constructor. FiveMApp reads them when it starts the process. Paths, binding and port go
 * into command-line arguments and server.cfg, and each setting that carries a Tag is written to
 * server.cfg as a config command under that Tag.
 */
using ModuleShared;
using System.Collections.Generic;
using System.ComponentModel;

namespace FiveMModule
{
    public class FiveMConfig : SettingStore
    { 
        /// <summary>
        /// RedM starts the server with gamename rdr3, and FiveM with gta5.
        /// </summary>
        public enum GameType
        {
            FiveM,
            RedM
        }
        public enum ReleaseStream {
            Recommended,
            Optional,
            Latest,
            Critical
        }

        [Description("Server Settings")]
        public class FiveMServerSettings : SettingSectionStore
        {
            /// <summary>
            /// Holds server-bin and server-data. FiveMApp resolves it to a full path.
            /// </summary>
            public string BaseDirectory;

            [WebSetting("Game Type", "Which CitizenFx game you wish to run")]
            public GameType Game;

            [ProvisionSetting("IP Binding", "IPAddress", "0.0.0.0")]
            [WebSetting("Server IP Address", "Which IP address the server should listen on.", true)]
            [StringSelectionSource(typeof(SelectionSources), nameof(SelectionSources.IPSelectionSource))]
            public string IPBinding;

            /// <summary>
            /// Used for both the TCP and UDP game endpoints and as the RCON port.
            /// </summary>
            [ProvisionSetting("Game Port", "TCPUDPPort", 30120)]
            [WebSetting("Game Port", "Which port number the IP address should accept requests on.", true, "", "TCPUDPPort")]
            [RelatedSetting(nameof(IPBinding))]
            public int Port;

            [WebSetting("Endpoint Privacy", "Hides player IP addresses in external log output", Tag: "sv_endpointprivacy")]
            public bool EndpointPrivacy;

            /// <summary>
            /// Also reported to the host as MaxUsers.
            /// </summary>
            [WebSetting("Max Players", "How many players may join the server. Values above 32 require that you have OneSync and are part of the [FiveM Patreon](https://www.patreon.com/fivem) at the $15+ tier.", Tag: "sv_maxclients")]
            public int MaxPlayers;

            [WebSetting("Allow Scripthook", "Allows client-side scripthook based plugins such as the Legacy Lambda Menu")]
            public bool AllowScripthook;

            /// <summary>
            /// When false, server.cfg gets an empty sv_master1 line.
            /// </summary>
            [WebSetting("Show in server list", "Toggles whether or not the server will appear in the main server list in the FiveM client")]
            public bool ShowOnServerList;

            [WebSetting("Hostname", "The name of your server as it appears to users", Tag: "sv_hostname")]
            public string Hostname;

            /// <summary>
            /// Start refuses to run while this is blank or whitespace.
            /// </summary>
            [WebSetting("License Key", "Your FiveM Server Licence Key - [Get one here](https://keymaster.fivem.net/)", Tag: "sv_licenseKey", CustomFieldType: "Password")]
            [StoreEncrypted()]
            public string LicenseKey;

            /// <summary>
            /// Its Tag already contains "set", so the line is written without another prefix.
            /// </summary>
            [WebSetting("Steam API Key", "Your Steam API key for this server - [Get one here](https://steamcommunity.com/dev/apikey)", Tag: "set steam_webApiKey", CustomFieldType: "Password")]
            [StoreEncrypted()]
            public string SteamAPIKey;

            /// <summary>
            /// When off, none of the OneSync variables are passed and the two options below have no
            /// effect.
            /// </summary>
            [WebSetting("Enable OneSync", "Requires that you are a Patreon backer for FiveM")]
            public bool EnableOneSync;

            [WebSetting("Enable OneSync Infinity", "Uses legacy OneSync if disabled.", true)]
            public bool EnableOneSyncInfinity;

            [WebSetting("Enable OneSync Beyond", "Uses legacy OneSync if disabled.", true)]
            public bool EnableOneSyncBeyond;

            /// <summary>
            /// Each entry gets its own ensure line after the fixed resource.
            /// </summary>
            [WebSetting("Startup Resources", "Which resources should be loaded by default on startup")]
            public List<string> Resources;

            /// <summary>
            /// Joined with commas into a single sets tags line.
            /// </summary>
            [WebSetting("Tags", "List of tags describing the servers features")]
            public List<string> Tags;

            [WebSetting("Connecting Banner URL", Tag: "sets banner_connecting")]
            public string ConnectingBannerURL;

            [WebSetting("Detail Banner URL", Tag: "sets banner_detail")]
            public string DetailBannerURL;

            [WebSetting("Server icon file", Tag: "load_server_icon")]
            public string ServerIconFile;

            /// <summary>
            /// Governs restarts after any exit not caused by Stop or Kill, including a requested
            /// Restart.
            /// </summary>
            [WebSetting("Autorestart", "Automatically restart the FiveM server if it should fail")]
            public bool AutoRestart;

            [WebSetting("Release Stream", "Which release stream should be fetched when downloading FiveM updates")]
            public ReleaseStream UpdateReleaseStream;

            /// <summary>
            /// Where the release list is read from; empty means the FXServer changelog address for
            /// this OS.
            /// </summary>
            public string UpdateInfoURL;

            /// <summary>
            /// EnableOneSync is left false, so OneSync stays off until it is turned on. Infinity
            /// and Beyond default to on for when it is.
            /// </summary>
            public FiveMServerSettings()
            {
                // Relative, so it is resolved against the current directory each time it is used.
                BaseDirectory = "./fivem/";
                IPBinding = "0.0.0.0";
                Port = 30120;
                EndpointPrivacy = true;
                MaxPlayers = 32;
                AllowScripthook = true;
                ShowOnServerList = true;
                Hostname = "FiveM - Powered by AMP";
                LicenseKey = "";
                SteamAPIKey = "";

                EnableOneSyncInfinity = true;
                EnableOneSyncBeyond = true;

                Resources = new List<string>
                {
                    "mapmanager",
                    "chat",
                    "spawnmanager",
                    "sessionmanager",
                    "fivem",
                    "hardcap",
                    "rconlog",
                    "scoreboard"
                };

                Tags = new List<string>
                {
                    "default"
                };

                ConnectingBannerURL = "";
                DetailBannerURL = "";
                ServerIconFile = "";

                AutoRestart = true;
            }
        }

        /// <summary>
        /// The single section instance that FiveMApp reads; ModuleMain passes this same object on.
        /// </summary>
        public FiveMServerSettings ServerSettings = new FiveMServerSettings();
    }
}
