/*
 * Wraps an Arma 3 dedicated server process: it installs the server through the steamcmd feature,
 * writes its configs, starts it with built-in and user arguments and follows its state. Console
 * commands go through a BattlEye RCON client that SetupRCON connects once the process runs. RCON
 * packets, and on Linux also stdout and stderr, are fed to ProcessRconOutput, whose message
 * handlers maintain the Users list. WebMethods turns kick and ban actions into RCON commands. The
 * State property is shared by the process, steamcmd, RCON and event handlers, which read and set
 * it to decide what happens next.
 */
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using ModuleShared;
using RCONPlugin;

namespace Arma3Module
{
    /// <summary>
    /// Web API actions that find a player by Id and send a BattlEye command using that player's
    /// session number.
    /// </summary>
    internal class WebMethods : WebMethodsBase
    {
        readonly Arma3App app;

        public WebMethods(Arma3App app)
        {
            this.app = app;
        }

        [UserAction("Kick player")]
        [JSONMethod]
        public void KickUserById(string Id)
        {
            // Id is only set once PlayerGuid has seen the verified GUID line, so a player who is
            // connected but not yet verified is not found here. For session "3" the command sent
            // is "kick 3".
            var user = app.Users.FirstOrDefault(u => u.Id == Id);
            if (user != null) app.WriteLine("kick " + user.SessionID);
        }

        [UserAction("Ban player")]
        [JSONMethod]
        public void BanUserById(string Id)
        {
            var user = app.Users.FirstOrDefault(u => u.Id == Id);
            if (user != null) app.WriteLine("ban " + user.SessionID);
        }
    }

    [AMPDependency("steamcmdplugin")]
    public class Arma3App : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList
    {
        readonly int AppID;
        readonly ModuleMain module;
        readonly Dictionary<SupportedOS, string> ServerAppPath32Bit;
        readonly Dictionary<SupportedOS, string> ServerAppPath64Bit;

        string RandomRCONPassword = "";

        BattlEyeClient rcon;
        /// <summary>
        /// Builds the OS-to-executable tables; on Linux both bitness options name the same binary.
        /// </summary>
        public Arma3App(ModuleMain module) : base(null)
        {
            AppID = 233780;

            this.module = module;
            Users = new List<SimpleUser>();
            ServerAppPath32Bit = new()
            {
                { SupportedOS.Windows, "arma3server.exe" },
                { SupportedOS.Linux, "arma3server" }
            };

            ServerAppPath64Bit = new()
            {
                { SupportedOS.Windows, "arma3server_x64.exe" },
                { SupportedOS.Linux, "arma3server" }
            };
        }

        internal void PostInit()
        {
            // Requires module.steamcmd to be set already, which ModuleMain.PostInit does before
            // calling this.
            module.steamcmd.CurrentApp = module.steamcmd.GetAppInfo(AppID);

            module.steamcmd.UpdateProgressChange += Steamcmd_UpdateProgressChange;
        }

        private void Steamcmd_UpdateProgressChange(object sender, steamcmdplugin.Steamcmdhelper.UpdateProgressChangedEventArgs e)
        {
            // Finished is tested first, so an update that reports both flags ends as Stopped
            // rather than Failed.
            if (e.Finished)
            {
                State = ApplicationState.Stopped;
            }
            else if (e.Error)
            {
                State = ApplicationState.Failed;
            }
        }

        #region Components and logic dealing with ARMA 3 specifics
        #region Regex matching
        #region Server Ready
        internal bool ServerReady(Match match)
        {
            State = ApplicationState.Ready;
            return true;
        }
        #endregion
        #endregion
        #endregion
        #region Starting the server
        [ScheduleableTask("Start the ARMA3 Server")]
        public Task<ActionResult> Start()
        {
            return StartGameServer();
        }
        #endregion

        #region Stopping the server
        [ScheduleableTask("Stop the ARMA3 Server")]
        public void Stop()
        {
            StopApplication();
        }

        public Task<ActionResult> Sleep() {
            throw new NotSupportedException();
        }

        [ScheduleableTask("Restart the ARMA3 Server")]
        public void Restart()
        {
            StopApplication(true);
        }

        /// <summary>
        /// With andRestart the Restarting state tells ApplicationProcess_Exited to call Start again
        /// after the process ends.
        /// </summary>
        public void StopApplication(bool andRestart = false)
        {
            if (State != ApplicationState.Stopped)
            {
                State = andRestart ? ApplicationState.Restarting : ApplicationState.Stopping;
                // Until RCON is logged in the shutdown cannot be sent, so the process is ended
                // instead; the Exited handler still restarts it.
                if (rcon?.StartupCheck != true)
                    ApplicationProcess?.Kill();
                else
                    WriteLine("#shutdown");

            }
        }
        public void Kill()
        {
            // During installation there is no game process, so the steamcmd task is cancelled
            // instead.
            if (State == ApplicationState.Installing)
            {
                module.steamcmd.Abort(TaskState.Cancelled);
            }
            else if (State != ApplicationState.Stopped)
            {
                State = ApplicationState.Stopping;
                ApplicationProcess?.Kill();
            }
        }
        #endregion
        #region Installing / Uninstalling
        #region Updating
        /// <summary>
        /// Creates the A3Master profile folder, A3Files and A3Master/battleye under
        /// SteamCMDPath/233780, then returns the steamcmd install task without waiting for it.
        /// </summary>
        public RunningTask Update()
        {
            State = ApplicationState.Installing;
            string appPath = Path.Combine(module.settings.Arma3.SteamCMDPath, AppID.ToString());
            string kitPath = Path.GetFullPath(Path.Combine(appPath, "A3Master"));
            string baseFilesPath = Path.GetFullPath(Path.Combine(appPath, "A3Files"));
            string bePath = Path.GetFullPath(Path.Combine(kitPath, "battleye"));
            Directory.CreateDirectory(kitPath);
            Directory.CreateDirectory(baseFilesPath);
            Directory.CreateDirectory(bePath);
            return module.steamcmd.UpdateAndInstallApplication(ApplicationName);
        }

        #endregion
        #endregion
        #region Properties
        public int MaxUsers => module.settings.Arma3.PlayerLimit;
        public string ApplicationName => "Arma 3";
        public string ModuleName => "Arma3Module";

        public string BaseDirectory { get => module.settings.Arma3.SteamCMDPath; set => module.settings.Arma3.SteamCMDPath = value; }
        #endregion
        #region Application Specific
        /// <summary>
        /// Commands are sent only outside Stopped and Sleeping, on a background task whose result
        /// and exceptions are not observed.
        /// </summary>
        public void WriteLine(string message)
        {
            if (State != ApplicationState.Stopped && State != ApplicationState.Sleeping)
            {
                _ = Task.Run(() => rcon.SendMessage(message));
            }
        }

        [ScheduleableTask("Send a command to the ARMA3 Server")]
        public void SendMessage(string Message) => WriteLine(Message);
        #endregion

        #region User tracking
        public List<SimpleUser> Users { get; private set; }

        [ScheduleableEvent("")]
        public event EventHandler<UserEventArgs>? UserJoins;
        [ScheduleableEvent("")]
        public event EventHandler<UserEventArgs>? UserLeaves;
        #endregion

        /// <summary>
        /// Chosen on each access, so changing Use64Bit affects the next install check and start.
        /// </summary>
        Dictionary<SupportedOS, string> ServerAppPath => module.settings.Arma3.Use64Bit ? ServerAppPath64Bit : ServerAppPath32Bit;

        public bool IsGameServerInstalled()
        {
            // With the default settings on Windows and Use64Bit on, this is
            // ./arma3/233780/arma3server_x64.exe.
            string appPath = Path.Combine(Path.Combine(module.settings.Arma3.SteamCMDPath, AppID.ToString()), ServerAppPath[module.os]);
            module.log.Info($"Checking for server at {appPath}");
            bool serverCheck = File.Exists(appPath);
            module.log.Info(serverCheck ? "File found OK" : "File not found, presumed missing.");
            return serverCheck;
        }

        private void WriteBEConfig(string BEPath)
        {
            var bePathOld = Path.Combine(BEPath, "beserver.cfg");
            var bePath64Bit = Path.Combine(BEPath, "beserver_x64.cfg");
            var banTxtPath = Path.Combine(BEPath, "bans.txt");

            Directory.CreateDirectory(BEPath);

            RandomRCONPassword = GenerateRandomPassword();

            // A write failure is only logged, so the server still starts, and the later RCON login
            // can then fail.
            try
            {
                var confTextPassword = $"RConPassword {RandomRCONPassword}\nRConPort {module.settings.Arma3.RConPort}\nRConIP 127.0.0.1";

                File.WriteAllText(bePathOld, confTextPassword);
                File.WriteAllText(bePath64Bit, confTextPassword);
                // The ban list is created empty once and kept across starts.
                if (!File.Exists(banTxtPath))
                    File.WriteAllText(banTxtPath, string.Empty);
            }
            catch (System.Exception ex)
            {
                module.log.Warning("Unable to write to BattlEye config.");
                module.log.WriteExceptionDebug(ex);
            }
        }

        /// <summary>
        /// Creates a new process object on each start, so an Exited handler is attached to that
        /// process only.
        /// </summary>
        private void SetupProcess()
        {
            ApplicationProcess = new AMPProcess();
            string appPath = Path.Combine(module.settings.Arma3.SteamCMDPath, AppID.ToString());
            string kitPath = Path.GetFullPath(Path.Combine(appPath, "A3Master"));
            string bePath = Path.GetFullPath(Path.Combine(kitPath, "battleye"));

            WriteBEConfig(bePath);

            string executable = Path.Combine(appPath, ServerAppPath[module.os]);

            Dictionary<string, string> arguments = new()
            {
                { "profiles", kitPath },
                { "bepath", bePath },
                { "port", module.settings.Arma3.Port.ToString() },
                { "ip", module.settings.Arma3.IPBinding },
                { "config", "CONFIG_server.cfg" },
                { "cfg", "basic.cfg"},
                { "world", "empty"}
            };

            if (module.settings.Arma3.ServerMods.Count > 0)
            {
                // Entries containing a double quote are dropped so they cannot break the quoting
                // added below.
                arguments.Add("servermod", string.Join(";", module.settings.Arma3.ServerMods.Where(m => !m.Contains('\"'))));
            }
            if (module.settings.Arma3.Mods.Count > 0)
            {
                arguments.Add("mod", string.Join(";", module.settings.Arma3.Mods.Where(m => !m.Contains('\"'))));
            }

            string args = string.Join(" ", arguments.Select(f => f.Value.IsMatch("[\\s;:!]") ? $"\"-{f.Key}={f.Value}\"" : $"-{f.Key}={f.Value}"));

            if (module.settings.Arma3.AutoInit)
            {
                args += " -autoinit";
            }

            // Custom options come last and are appended as given, without quoting.
            if (!string.IsNullOrWhiteSpace(module.settings.Arma3.CustomOpts))
            {
                args += $" {module.settings.Arma3.CustomOpts}";
            }
            ApplicationProcess.StartInfo = new()
            {
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                ErrorDialog = false,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = appPath,
                FileName = executable,
                Arguments = args
            };
            ApplicationProcess.EnableRaisingEvents = true;
            ApplicationProcess.Exited += ApplicationProcess_Exited;

            // Console output is read from the streams only on Linux; elsewhere it arrives solely
            // through RCON packets.
            if (OperatingSystem.IsLinux())
            {
                ApplicationProcess.OutputDataReceived += (o, e) => this.ProcessRconOutput(e.Data);
                ApplicationProcess.ErrorDataReceived += (o, e) => this.ProcessRconOutput(e.Data);
            }
        }

        /// <summary>
        /// Users are cleared here without raising UserLeaves for each player.
        /// </summary>
        private void ApplicationProcess_Exited(object sender, EventArgs e)
        {
            var restarting = State == ApplicationState.Restarting;
            State = ApplicationState.Stopped;

            Users.Clear();

            if (restarting)
            {
                Start();
            }
        }

        private static string GenerateRandomPassword()
        {
            // The "N" format gives 32 hexadecimal digits without hyphens.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Moves through Installing, PreStart and Starting, and then returns before RCON is
        /// connected.
        /// </summary>
        public ActionResult StartGameServer()
        {
            if (!IsGameServerInstalled())
            {
                State = ApplicationState.Installing;
                try
                {
                    // Update returns a steamcmd task that is not awaited here, so the executable
                    // check below is made straight after the call.
                    Update();
                }
                catch
                {
                    State = ApplicationState.Failed;
                    return ActionResult.FailureReason("Failed to update. Please check AMPs log for more information.");
                }
            }
            State = ApplicationState.PreStart;

            string appPath = Path.Combine(module.settings.Arma3.SteamCMDPath, AppID.ToString());
            string appExe = Path.Combine(appPath, ServerAppPath[module.os]);

            if (!File.Exists(appExe))
            {
                State = ApplicationState.Failed;
                module.log.Warning($"{ApplicationName} is not installed");
                return ActionResult.FailureReason("Application not installed");
            }
            else
            {
                // Reading config
                var serverConfigLocation = Path.Combine(appPath, "CONFIG_server.cfg");
                // The server config is generated from the embedded template only when absent, so
                // later manual edits are kept across starts.
                if (!File.Exists(serverConfigLocation)) {
                    using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Arma3Module.CONFIG_server.cfg");
                    string contents = new StreamReader(stream).ReadToEnd();
                    // Each MOTD line becomes a quoted entry with a tab in front, and the entries
                    // are joined by commas. For example "A\nB" gives \t"A",\t"B".
                    var motdLines = string.Join(",", module.settings.Arma3.Motd.Split(Environment.NewLine).Select(l => $"\t\"{l}\"").ToArray());
                    // The anonymous object's members are merged into the template text; DisVoice
                    // is 1 when voice chat is disabled.
                    var configText = new
                    {
                        module.settings.Arma3.ServerName,
                        module.settings.Arma3.AdminPassword,
                        module.settings.Arma3.PlayerLimit,
                        MotdInterval = 1,
                        DisVoice = (!module.settings.Arma3.EnableVoiceChat ? 1 : 0),
                        Motd = motdLines
                    }.MergeMembersIntoFormat(contents);

                    File.WriteAllText(serverConfigLocation, configText);
                    module.log.Debug("Writing first version of server config");
                }

                // The Linux stream readers can only begin after Start, and RCON setup runs in the
                // background so this call returns at once.
                StartTime = DateTime.UtcNow;
                SetupProcess();
                ApplicationProcess.Start();

                if (OperatingSystem.IsLinux())
                {
                    ApplicationProcess.BeginOutputReadLine();
                    ApplicationProcess.BeginErrorReadLine();
                }

                _ = Task.Run(SetupRCON);
            }
            State = ApplicationState.Starting;
            return ActionResult.Success;

        }

        private async Task SetupRCON()
        {
            // If the server has been stopped or has failed during the delay, the state is no
            // longer Starting and setup stops here.
            await Task.Delay(module.settings.Arma3.RCONConnectionDelay);
            if (State != ApplicationState.Starting)
            {
                module.log.Warning($"Tried to start RCON but server is not in the correct state (Server is in {State} state, expected 'Starting')");
                return;
            }

            try
            {
                rcon = new(null);
                rcon.DataReceived += Rcon_DataReceived;

                using CancellationTokenSource currentStartupCancel = new();
                // This fixed wait comes after RCONConnectionDelay, so with defaults the first
                // connect is made about 30 seconds after launch.
                await Task.Delay(15000);
                await rcon.Connect(IPAddress.Loopback, module.settings.Arma3.RConPort, RandomRCONPassword, currentStartupCancel.Token);

                int connectionChecks = 0;
                // Polls every 5 seconds up to 1440 times, a limit of about two hours.
                while (!rcon.StartupCheck && connectionChecks < 1440)
                {
                    await Task.Delay(5000);
                    if (currentStartupCancel.IsCancellationRequested)
                    {
                        module.log.Debug("Cancelled RCON setup due to cancellation.");
                        return;
                    }
                    connectionChecks++;
                }
                if (connectionChecks >= 1440)
                {
                    module.log.Warning("RCON connection failed, console write unavailable.");
                }
                else
                {
                    module.log.Info("RCON connection successful.");
                }

                // The server is marked Ready whether or not the connection succeeded; only console
                // commands are lost on failure. A server stopped in the meantime stays as it is.
                if (State == ApplicationState.Starting)
                    State = ApplicationState.Ready;
            }
            catch (Exception ex)
            {
                module.log.Warning("RCON connection error, console write unavailable.");
                module.log.Warning(ex.Message);
                module.log.WriteExceptionDebug(ex);
                if (State == ApplicationState.Starting)
                    State = ApplicationState.Ready;
            }
        }

        public async Task Ping()
        {
            // Sends an empty command only while Ready; ModuleMain.Tick calls this twice, 30
            // seconds apart.
            if (State == ApplicationState.Ready)
            {
                await rcon.SendMessage(String.Empty);
            }
        }

        private void Rcon_DataReceived(object sender, EventArgs<BattlEyePacket> e)
        {
            if (!string.IsNullOrEmpty(e.Data.Body))
            {
                ProcessRconOutput(e.Data.Body);
            }
        }

        /// <summary>
        /// Every line from RCON or the process streams goes through here; ProcessOutput's result
        /// decides whether it reaches the console view and log.
        /// </summary>
        private void ProcessRconOutput(string output)
        {
            ConsoleEntry consoleEntry = new()
            {
                Contents = output,
                Source = "Console",
                Type = "Console",
                Timestamp = DateTime.UtcNow
            };
            var suppressLog = ProcessOutput(output);
            if (!suppressLog)
            {
                AddConsoleEntry(consoleEntry);
                module.log.ConsoleOutput(output);
            }
        }

        [MessageHandler("^Player #(\\d+) (.+?) \\((.+?):(\\d+)\\) connected$", RegexOptions.Compiled)]
        internal bool PlayerJoin(Match match)
        {
            var sessionId = match.Groups[1].Value;
            var name = match.Groups[2].Value;
            var ipAddress = IPAddress.Parse(match.Groups[3].Value);
            var port = Convert.ToInt32(match.Groups[4].Value);

            // A repeated connect line for a known session adds no second entry.
            var existing = Users.Find(u => u.SessionID == sessionId);
            if (existing != null)
            {
                return false;
            }
            SimpleUser user = new()
            {
                SessionID = sessionId,
                JoinTime = DateTime.UtcNow,
                Name = name,
                RemoteEndpoint = new(ipAddress, port)
            };
            Users.Add(user);

            return false;
        }

        /// <summary>
        /// UserJoins is raised here, when the GUID is verified, rather than at connect, and the
        /// GUID becomes the user's Id.
        /// </summary>
        [MessageHandler("^Verified GUID \\(([0-9a-f]+)\\) of player #(\\d+) (.+?)$", RegexOptions.Compiled)]
        internal bool PlayerGuid(Match match)
        {
            var id = match.Groups[1].Value;
            var sessionId = match.Groups[2].Value;
            var name = match.Groups[3].Value;

            var user = Users.Find(u => u.SessionID == sessionId);
            if (user == null) {
                // Returns true when the session is unknown, and false once the user has been
                // updated.
                return true;
            }

            user.Id = id;

            UserJoins?.Invoke(this, new UserEventArgs(user));

            return false;
        }

        /// <summary>
        /// Removes the tracked user and raises UserLeaves; an unknown session returns true with no
        /// change.
        /// </summary>
        [MessageHandler("^Player #(\\d+) (.+?) disconnected$", RegexOptions.Compiled)]
        internal bool PlayerLeave(Match match)
        {
            var SessionID = match.Groups[1].Value;

            var user = Users.Find(u => u.SessionID == SessionID);
            if (user == null) {
                return true;
            }

            Users.Remove(user);

            UserLeaves?.Invoke(this, new UserEventArgs(user));

            return false;
        }
    }
}
