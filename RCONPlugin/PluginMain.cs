/*
 * Plugin entry point that can expose the application console through a Source-style RCON server.
 * The constructor loads the settings once. When passthrough is enabled, it builds and starts the
 * server, broadcasts console output to connected clients, and writes received commands to the
 * console. Logins are checked by AmpRconAuthProvider, which accepts a user name and a token and
 * requires the Connect permission. InitAsync supplies the web methods, and Dispose shuts the
 * server down.
 */
using System.ComponentModel;
using System.Configuration;
using System.Net;
using SylaLor.Authentication;
using ModuleShared;

namespace RCONPlugin
{
    public sealed class PluginMain : AMPPlugin, IDisposable
    {
        private readonly PluginSettings settings;
        private readonly SourceRconServer? server;
        
        public PluginMain(IAuthenticationProvider auth, IConfigSerializer config, IApplicationWrapper app, ILogger log)
        {
            // The null-forgiving operator assumes Load always returns a settings object.
            this.settings = config.Load<PluginSettings>()!;
            
            // Read only here, so toggling passthrough takes effect only after a restart.
            if (settings.Server.EnableRCONPassthrough)
            {
                this.server = new SourceRconServer(log)
                {
                    IPBinding = IPAddress.Parse(settings.Server.ServerIPBinding),
                    Port = settings.Server.ServerPort,
                    EnableRCONS = settings.Server.UseRCONSecureExtension,
                    RequireSecureConnection = settings.Server.RequireSecureConnection,
                    RCONSCertificatePath = settings.Server.RCONSCertificatePath,
                    RCONSCertificatePassword = settings.Server.RCONSCertificatePassword,
                    
                    AuthProvider = new AmpRconAuthProvider(auth, log),
                    ConformantMode = settings.Server.RCONConformantMode
                };
                
                log.Info($"Starting Source RCON Passthru server at {server.IPBinding}:{server.Port}");
                
                this.server.Start();
                
                // Output is forwarded only when the application's console can be read; otherwise
                // clients receive no broadcasts.
                if (app is IHasReadableConsole reader)
                    reader.ConsoleOutputReceived += (s, e) =>
                    {
                        // Each console line goes to every client as a Response_Value packet with
                        // ID 0.
                        this.server.Broadcast(new SourceRconPacket
                        {
                            ID = 0, Type = SourceRconPacket.PacketType.Response_Value,
                            Body = e.Data.Contents
                        });
                    };
                
                if (app is IHasWriteableConsole writable)
                    this.server.CommandExecuted += (s, e) =>
                    {
                        // Every executed command is logged as activity before it is written as a
                        // console line.
                        log.Activity($"Ran RCON command {e.Packet.Body}");
                        writable.WriteLine(e.Packet.Body);
                    };
            }
        }

        public override Task<WebMethodsBase> InitAsync()
        {
            // You should normally have user-facing web methods for your plugin unless it is exclusively a library plugin.
            return Task.FromResult<WebMethodsBase>(new WebMethods());
        }

        /// <summary>
        /// Declare settings stores used by your plugin.
        /// Stores are used to persist automatically-managed global data and settings for your plugin.
        /// </summary>
        public override IEnumerable<SettingStore> SettingStores => [settings];

        public void Dispose()
        {
            // Server is null when passthrough is disabled, so nothing is disposed then.
            server?.Dispose();
        }
        
        /// <summary>
        /// The DisplayName is used for certain areas, such as the Profile page.
        /// Location-specific display names are also managed using additional attributes.
        /// </summary>
        [DisplayName("RCON Shared Plugin")]
        public class WebMethods : WebMethodsBase
        {
            /// <summary>
            /// This JSONMethod will only be accessible to a user account which has the RCONPassthruPermissions.Connect permission.
            /// </summary>
            [JSONMethod]
            [RequiresPermissions(RCONPassthruPermissions.Connect)]
            public static void Dummy()
            {
            }

            /// <summary>
            /// The permission that Validate checks and that the Dummy method requires.
            /// </summary>
            public enum RCONPassthruPermissions
            {
                Connect,
            }
        }
        
        public class AmpRconAuthProvider : IRconAuthProvider
        {
            private readonly IAuthenticationProvider _auth;
            private readonly ILogger _log;

            internal AmpRconAuthProvider(IAuthenticationProvider auth, ILogger log)
            {
                _auth = auth;
                _log = log;
            }

            /// <summary>
            /// Expects the RCON password in the form user:token. Splitting into at most two parts
            /// keeps any colons inside the token, so user:ab:cd gives the token ab:cd.
            /// </summary>
            public bool Validate(string password, IPEndPoint source)
            {
                var parts = password.Split(':', 2);
                // A password without a colon is rejected before any authentication call.
                if (parts.Length != 2) return false;
                    
                var user = parts[0];
                var tok = parts[1];
                    
                // Wait for login
                var login = _auth.Authenticate(null, user, null, tok, false).UnwrapTask();
                
                // Check result
                if (login.Result == AuthenticationResult.Success && _auth.CalculatePermissionState(WebMethods.RCONPassthruPermissions.Connect, login.Permissions).GetValueOrDefault())
                {
                    _log.Info($"RCON Authentication Attempt success for {user} from {source}");
                    // Sets the logger context to the authenticated user name.
                    _log.SetContext(user);
                    return true;
                }
                    
                // Logs the source address and the login result, not the user name.
                _log.Info($"Failed RCON Authentication Attempt from {source} ({login})");
                return false;
            }
        }
    }


    /// <summary>
    /// Settings persisted for the plugin; the Server group holds every passthrough option.
    /// </summary>
    internal class PluginSettings : SettingStore
    {
        public ServerSettings Server = new ServerSettings();
        
        /// <summary>
        /// A SettingsGroup is an organisational tool you can use to make complex settings presentation easier to consume.
        /// Settings inside your nested classes will be presented under vertical tabs.
        /// </summary>
        [Description("System Settings")]
        [SettingsGroupName("Console Passthru:terminal")]
        public class ServerSettings : SettingSectionStore
        {
            [WebSetting("Passthru Protocol", "The RCON protocol to be emulated")]
            public ServerProtocolTypes ServerProtocol;
            
            [WebSetting("Console Passthrough",
                "Allow remote users to connect via RCON to AMP directly. You must use a `service login` token to login instead of your regular RCON password. AMP must be restarted for this setting change to take effect.")]
            [RestartRequired]
            public bool EnableRCONPassthrough;
            
            public bool UseRCONSecureExtension;
            
            public bool RequireSecureConnection;
            
            public bool RCONConformantMode;
            
            [WebSetting("Passthru IP Binding", "Which IP address should be used for the passthru Server", false, "", "IPAddress")]
            [StringSelectionSource(typeof(SelectionSources), "IPSelectionSource", false)]
            [ProvisionSetting("Passthru IP Binding", "IPAddress", "0.0.0.0")]
            public string ServerIPBinding = "0.0.0.0";

            [WebSetting("Passthru Port", "Which Port should be used for the Passthru Server", false, "", "TCPPort", "", false, "", "TCP")]
            [ProvisionSetting("Passthru Port", "TCPPort", "7777", null, null, true)]
            public int ServerPort = 7777;
            
            /// <summary>
            /// Passed to the server with the certificate password for the secure extension; both
            /// default to empty.
            /// </summary>
            public string RCONSCertificatePath = "";
            
            public string RCONSCertificatePassword = "";
        }

        public enum ServerProtocolTypes {
            [EnumDisplayName("Source RCON", "")]
            SourceRcon,
        }

    }
}
