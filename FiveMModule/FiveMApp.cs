/*
 * Runs a FiveM or RedM game server as a child process and manages its lifecycle for the host.
 * Start opens a UDP listener, rewrites server.cfg with the listener's address and a fresh RCON
 * password, then launches the server. Every log line the server sends over UDP goes through
 * ProcessMessage, either to the regex message handlers or to the console. The Ready handler opens
 * an RCON connection, and console input, stops and restarts then travel over it. State is shared
 * between the public actions and the Exited handler, which uses it to tell an intended stop from a
 * crash and starts the server again when AutoRestart is on.
 */
using System;
using ModuleShared;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using System.Threading.Tasks;
using RCONPlugin;
using static FiveMModule.FiveMConfig;
using System.Diagnostics;

namespace FiveMModule
{
    public class FiveMApp : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList
    {
        /// <summary>
        /// Players known from join lines: PlayerJoined adds entries and PlayerLeft removes them,
        /// matching by name.
        /// </summary>
        public List<SimpleUser> Users { get; private set; }

        private readonly FiveMConfig settings;
        private readonly ILogger log;
        private readonly Updater updater;
        /// <summary>
        /// Counts exits that happen while still Starting. ServerReady resets it, and once it passes
        /// 4 the exit handler stops auto-restarting.
        /// </summary>
        private int FailedStartAttempts;
        /// <summary>
        /// Regenerated on every Start. It is written into server.cfg as rcon_password and used by
        /// ServerReady to log in over RCON.
        /// </summary>
        private string RandomRCONPassword;
        /// <summary>
        /// Receives the server's log lines. Its address is written into server.cfg as
        /// udpLogAddress, so it must exist before WriteConfig runs.
        /// </summary>
        private UDPlogger? udpLogger;
        /// <summary>
        /// Set only by ServerReady and cleared when the process exits, so a non-null value means
        /// the server reached Ready and commands can be sent.
        /// </summary>
        private QuakeRconClient? rconClient;

        public int MaxUsers { get { return settings.ServerSettings.MaxPlayers; } }

        public event EventHandler<UserEventArgs>? UserJoins;
        public event EventHandler<UserEventArgs>? UserLeaves;

        public string ApplicationName { get { return "FiveM"; } }
        public string ModuleName { get { return "FMMyAdmin"; } }

        public string BaseDirectory { get { return settings.ServerSettings.BaseDirectory; } set { settings.ServerSettings.BaseDirectory = value; } }
        /// <summary>
        /// Resolves BaseDirectory against the current directory, so the default "./fivem/" becomes
        /// an absolute path under the host process's working directory.
        /// </summary>
        private string FullBaseDir { get { return new DirectoryInfo(BaseDirectory).FullName; } }

        /// <summary>
        /// On Linux the server and its musl loader live inside an extracted alpine tree under
        /// server-bin.
        /// </summary>
        private string LinuxBasePath => Path.Combine(FullBaseDir, "server-bin", "alpine", "opt", "cfx-server");
        private string BinPath => OperatingSystem.IsWindows() ? Path.Combine(FullBaseDir, "server-bin") : LinuxBasePath;
        private string DataPath => Path.Combine(FullBaseDir, "server-data");

        /// <summary>
        /// On Linux the launched process is the musl dynamic loader, which runs FXServer through
        /// the --library-path argument that SetupProcess prepends.
        /// </summary>
        private static string ExecutableName => OperatingSystem.IsWindows() ? "FXServer.exe" : "ld-musl-x86_64.so.1";
        private string ExecutablePath => Path.Combine(OperatingSystem.IsWindows() ? BinPath : LinuxBasePath, ExecutableName);

        public FiveMApp(FiveMConfig settings, ILogger log, IPlatformInfo platform, IRunningTasksManager taskManager, IPluginMessagePusher messages)
        {
            this.settings = settings;
            this.log = log;
            this.updater = new Updater(platform, taskManager, messages, log, settings);

            this.Users = new List<SimpleUser>();
            this.RandomRCONPassword = "";
        }

        /// <summary>
        /// Setting Stopping first makes the Exited handler treat the exit as intended and skip
        /// auto-restart. Once the exit has set Stopped (the "Goodbye!" line can be read after
        /// it), there is nothing to kill and the state stays Stopped.
        /// </summary>
        public void Kill()
        {
            if (State == ApplicationState.Stopped)
                return;
            State = ApplicationState.Stopping;
            ApplicationProcess?.Kill();
        }

        public void Restart()
        {
            // Restarting makes the exit handler start the server again without the unexpected-stop
            // warning, so it must be set before the process can exit.
            State = ApplicationState.Restarting;
            // Goes over RCON; before the Ready line there is no RCON client, so the process is
            // ended instead and its exit starts it again.
            if (rconClient is null)
                ApplicationProcess?.Kill();
            else
                WriteLine("shutdown \"Server restarting...\"");
        }

        public Task<ActionResult> Sleep() => throw new NotSupportedException();

        [ScheduleableTask("Send console input to the FiveM server")]
        public void SendConsole(string Input) => WriteLine(Input);

        [ScheduleableTask("Start the FiveM Server")]
        public Task<ActionResult> Start()
        {
            // Any state other than Stopped refuses the start, including Installing during an
            // update.
            if (State != ApplicationState.Stopped)
                return ActionResult.Failure;

            // A missing executable turns Start into an install: the update task is returned and
            // this call does not launch the server.
            if (!File.Exists(ExecutablePath))
            {
                log.Notice("FiveM Executable not found, updating application...");
                return Update();
            }

            if (string.IsNullOrWhiteSpace(settings.ServerSettings.LicenseKey))
                return ActionResult.FailureReason("You need to specify a FiveM licence key to start this server. Search for \"License Key\" at the top right. You can obtain a key from https://keymaster.fivem.net.");

            // PreStart is set before any work, so a second Start arriving meanwhile fails the
            // Stopped check.
            State = ApplicationState.PreStart;
            RandomRCONPassword = GenerateRandomPassword();

            // The listener must be open first because WriteConfig writes its IP and port into
            // server.cfg. If it cannot bind, SetupUDPLogger throws out of Start with the state set
            // to Failed.
            SetupUDPLogger();
            var res = WriteConfig();
            if (!res.Status)
            {
                // Nothing was started: the listener is closed and a later Start is allowed.
                udpLogger?.Dispose();
                udpLogger = null;
                State = ApplicationState.Stopped;
                return res;
            }

            // The state becomes Starting only after the process has started, and it stays there
            // until the Ready line arrives.
            StartTime = DateTime.UtcNow;
            SetupProcess();
            ApplicationProcess.Start();
            State = ApplicationState.Starting;
            return ActionResult.Success;
        }

        private void SetupProcess()
        {
            // admin.cfg is executed before the generated server.cfg, and both are given as
            // absolute paths inside server-data.
            var cfgFiles = string.Join(" ", new[] { "admin.cfg", "server.cfg" }.Select(cfg => "+exec \"" + Path.Combine(DataPath, cfg) + "\""));
            var data = Path.Combine(BinPath, "citizen");
            var game = settings.ServerSettings.Game == GameType.RedM ? "rdr3" : "gta5";

            var args = new List<string>()
            {
                $"+set citizen_dir \"{data}/\"",
                cfgFiles,
                $"+set gamename {game}"
            };

            // Prepended so the musl loader sees its own options first: the library search path,
            // then after "--" the FXServer binary, followed by the server arguments.
            if (OperatingSystem.IsLinux())
                args.Insert(0, $"--library-path \"{FullBaseDir}server-bin/alpine/usr/lib/v8:{FullBaseDir}server-bin/alpine/lib/:{FullBaseDir}server-bin/alpine/usr/lib/\" -- \"{LinuxBasePath}/FXServer\"");

            // The three OneSync variables are passed only when OneSync is on. The lower-cased bool
            // text is "true" or "false", so Infinity and Beyond can still be switched off one by
            // one.
            if (settings.ServerSettings.EnableOneSync)
            {
                args.Add("+set onesync_enabled " + settings.ServerSettings.EnableOneSync.ToString().ToLower());
                args.Add("+set onesync_enableInfinity " + settings.ServerSettings.EnableOneSyncInfinity.ToString().ToLower());
                args.Add("+set onesync_enableBeyond " + settings.ServerSettings.EnableOneSyncBeyond.ToString().ToLower());
            }

            var combinedArgs = string.Join(" ", args);
            // Runs in server-data. EnableRaisingEvents lets Exited fire, so both crashes and stops
            // reach ApplicationProcess_Exited.
            ApplicationProcess = new AMPProcess
            {
                StartInfo = new ProcessStartInfo
                {
                    WorkingDirectory = DataPath,
                    FileName = ExecutablePath,
                    Arguments = combinedArgs,
                    UseShellExecute = false
                },
                EnableRaisingEvents = true
            };
            ApplicationProcess.Exited += ApplicationProcess_Exited;
        }

        private void ApplicationProcess_Exited(object? sender, EventArgs e)
        {
            // Exits raised by anything that is not a Process are ignored.
            if (sender as Process is not { } ap)
                return;

            // Decides from the state at exit time. Only Stopping suppresses a restart, Restarting
            // restarts quietly, and any other state counts as unexpected. For example, an exit
            // during Starting sets wasStarting, wasRunning and needsRestart.
            var wasStarting = State == ApplicationState.Starting;
            var wasRunning = State != ApplicationState.Stopping && State != ApplicationState.Restarting;
            var needsRestart = wasRunning || State == ApplicationState.Restarting;

            // Stopped is set before Start is called below, because Start refuses any other state.
            // The RCON client belonged to the dead process and is dropped.
            State = ApplicationState.Stopped;
            if (rconClient is not null)
            {
                rconClient.Disconnect();
                rconClient = null;
            }

            // Restarts happen only with AutoRestart on, and that also holds for a requested
            // Restart. Five exits in a row during Starting raise the counter to 5 and end the
            // retries; reaching Ready in between resets it.
            if (needsRestart && settings.ServerSettings.AutoRestart)
            {
                if (wasStarting)
                    ++FailedStartAttempts;
                if (FailedStartAttempts > 4)
                {
                    log.Error("Too many failed startup attempts. Not restarting.");
                    return;
                }
                if (wasRunning)
                    log.Warning($"The application stopped unexpectedly. Exit code {ap.ExitCode}");

                // If Start refuses here, for example because the licence key is blank, the state
                // stays Stopped and no further retry follows.
                this.Start();
            }

        }

        private static string GenerateRandomPassword()
        {
            // Format "N" gives 32 hex digits without hyphens, generated anew for each start.
            return Guid.NewGuid().ToString("N");
        }

        private void SetupUDPLogger()
        {
            // A listener left over from an earlier start is closed, so only one is bound at a
            // time.
            if (udpLogger is not null)
            {
                udpLogger.Dispose();
                udpLogger = null;
            }

            if (!IPAddress.TryParse(settings.ServerSettings.IPBinding, out var ipBinding) || ipBinding.Equals(IPAddress.Any))
                ipBinding = IPAddress.Loopback;

            try
            {
                udpLogger = new UDPlogger(ipBinding);
                udpLogger.MessageReceived += UDPlogger_MessageReceived;
                udpLogger.Listen();
            }
            catch
            {
                // The state becomes Failed and the exception propagates, so Start neither writes
                // the config nor launches.
                State = ApplicationState.Failed;
                throw;
            }

            log.Debug($"UDP logger listener started on {udpLogger.ListeningIP}:{udpLogger.ListeningPort}");
        }

        private void UDPlogger_MessageReceived(object? sender, string e) => ProcessMessage(e);

        private void ProcessMessage(string message)
        {
            // Blank lines are dropped before any handler sees them.
            if (string.IsNullOrWhiteSpace(message))
                return;

            var entry = new ConsoleEntry
            {
                Contents = message,
                Source = "Console",
                Type = "Console",
                Timestamp = DateTime.UtcNow
            };

            // When ProcessOutput returns false, the raw line is added as a console entry and
            // logged. A true result means a handler already dealt with it.
            if (!ProcessOutput(message))
            {
                AddConsoleEntry(entry);

                log.ConsoleOutput(message);
            }
        }

        [MessageHandler(@"^\[Player\] (.+?) \((.+?)\) joined from (.+?)$", 0, RegexOptions.Compiled)]
        internal bool PlayerJoined(Match match)
        {
            if (!IPAddress.TryParse(match.Groups[3].Value, out var remoteIP))
                return false;

            var user = new SimpleUser
            {
                Name = match.Groups[1].Value,
                Id = match.Groups[2].Value,
                JoinTime = DateTime.UtcNow,
                RemoteEndpoint = new IPEndPoint(remoteIP, 0)
            };

            Users.Add(user);
            UserJoins?.Invoke(this, new UserEventArgs(user));

            return true;
        }

        [MessageHandler(@"^\[Player\] (.+?) disconnected \((.+?)\)$", 0, RegexOptions.Compiled)]
        internal bool PlayerLeft(Match match)
        {
            var playerName = match.Groups[1].Value;
            // Players are matched by display name. If two players share a name, the first entry in
            // the list is the one removed.
            var oldUser = Users.Find(u => u.Name == playerName);
            if (oldUser == null)
                return false;

            // Listeners are notified before removal, so Users still contains the player while they
            // run.
            UserLeaves?.Invoke(this, new UserEventArgs(oldUser));
            Users.Remove(oldUser);

            return true;
        }

        [MessageHandler(@"^\[Chat\] (.+?): (.+?)$", 0, RegexOptions.Compiled)]
        internal bool PlayerChat(Match match)
        {
            // The lazy first group splits at the first ": ", so "[Chat] P1: hi: all" gives name P1
            // and text "hi: all".
            var playerName = match.Groups[1].Value;
            var content = match.Groups[2].Value;

            var oldUser = Users.Find(u => u.Name == playerName);
            // Chat from a name not in Users returns false, so ProcessMessage shows the whole line
            // as console output instead.
            if (oldUser == null)
                return false;

            var entry = new ConsoleEntry
            {
                Contents = content,
                Source = playerName,
                SourceId = oldUser.UID,
                Type = "Chat",
                Timestamp = DateTime.UtcNow
            };

            AddConsoleEntry(entry);

            log.Chat(playerName, content);

            return true;
        }

        [MessageHandler(@"^\[Console\] ?(.*?)$", 100, RegexOptions.Compiled)]
        internal bool ConsoleOutput(Match match)
        {
            if (!match.Groups[1].Success)
                return true;

            // The tag and the optional space after it are stripped, so "[Console] done" is stored
            // as "done".
            var entry = new ConsoleEntry
            {
                Contents = match.Groups[1].Value ?? "",
                Source = "Console",
                Type = "Console",
                Timestamp = DateTime.UtcNow
            };

            AddConsoleEntry(entry);
            log.ConsoleOutput(entry.Contents);

            return true;
        }

        [MessageHandler(@"^\[AMP\] Ready$", 0, RegexOptions.Compiled)]
        internal async Task<bool> ServerReady(Match match)
        {
            // Connects to the listener's IP at the game port, using this start's random password.
            rconClient = new QuakeRconClient();

            var cts = new System.Threading.CancellationTokenSource();
            await rconClient.Connect(udpLogger!.ListeningIP, settings.ServerSettings.Port, RandomRCONPassword, cts.Token);

            // Ready and the reset of the failure count wait until the RCON connect call has
            // completed.
            State = ApplicationState.Ready;
            FailedStartAttempts = 0;

            return true;
        }

        [MessageHandler(@"^\[Console\] Goodbye!$", 0, RegexOptions.Compiled)]
        internal bool ServerReadyShutdown(Match match)
        {
            // Kill sets Stopping, so the resulting exit does not trigger auto-restart; a restart keeps
            // its Restarting state so the exit starts the server again.
            if (State == ApplicationState.Restarting)
                ApplicationProcess?.Kill();
            else
                Kill();
            return true;
        }

        private ActionResult WriteConfig()
        {
            // server-data is created on the first start so the config can be written into it.
            if (!Directory.Exists(DataPath))
                Directory.CreateDirectory(DataPath);

            var adminFile = Path.Combine(DataPath, "user.cfg");
            var adminCfgs = "";
            try
            {
                // user.cfg is optional. A missing or unreadable file leaves an empty line in its
                // place.
                if (File.Exists(adminFile))
                    adminCfgs = File.ReadAllText(adminFile);
            }
            catch { }

            // server.cfg is rewritten on every start, so anything edited in it is replaced.
            var serverFile = Path.Combine(DataPath, "server.cfg");

            // Each tagged setting becomes one line. For example, Max Players with tag
            // sv_maxclients and value 32 gives "set sv_maxclients 32".
            var allTags = settings.GetAllTaggedValues();
            var outputLines = new List<string>
            {
                "#This file is controlled by AMP, any changes will be overwritten. If you need to add any extra settings, create a file called 'user.cfg' and AMP will append its contents after this line.",
                "# -- user.cfg",
                adminCfgs,
                "#Lines below this point are controlled by AMP.",
                "# -- server.cfg",

                "sets PoweredBy \"AMP by CaldaNix - https://caldanix.com/AMP\"",
                $"set udpLogAddress {udpLogger!.ListeningIP}:{udpLogger.ListeningPort}",
                "sets tags \"" + string.Join(",", settings.ServerSettings.Tags) + "\"",
                "sv_scriptHookAllowed " + (settings.ServerSettings.AllowScripthook ? "1" : "0"),
                $"endpoint_add_tcp \"{settings.ServerSettings.IPBinding}:{settings.ServerSettings.Port}\"",
                $"endpoint_add_udp \"{settings.ServerSettings.IPBinding}:{settings.ServerSettings.Port}\"",
                $"rcon_password " + RandomRCONPassword,
                $"ensure AMPFiveMIntegrationServer",
                $"stop webadmin"
            };

            try
            {
                // Each startup resource adds an ensure line after the fixed ones, so "chat"
                // becomes "ensure chat".
                settings.ServerSettings.Resources.Select(res => "ensure " + res).ForEach(outputLines.Add);
                // String values are double-quoted; other values are written with ToString, so a
                // bool becomes "True" or "False".
                // A binding that already names its command (for example "sets banner_detail") is
                // written as it is; any other is set with "set".
                allTags.ForEach(kvp => outputLines.Add((kvp.Key.Contains(' ') ? "" : "set ") + kvp.Key + " " + (kvp.Value is string s ? ('"' + s + '"') : kvp.Value.ToString())));

                // An empty sv_master1 keeps the server off the public server list.
                if (!settings.ServerSettings.ShowOnServerList)
                    outputLines.Add("sv_master1 \"\"");

                // A write failure is logged and returned as a failure result, and Start turns that
                // back into Stopped.
                File.WriteAllLines(serverFile, outputLines);
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                log.Error($"Unable to save FiveM configuration: {ex.Message}");
                log.WriteExceptionDebug(ex);
                return ActionResult.FailureReason("Unable to save FiveM configuration");
            }
        }

        [ScheduleableTask("Stop the Server")] 
        public void Stop()
        {
            // Before the Ready line there is no RCON client to send the shutdown, so the process
            // is killed instead.
            if (rconClient is null)
            {
                Kill();
                return;
            }
            // Stopping is set before the shutdown command so the resulting exit is treated as
            // intended.
            State = ApplicationState.Stopping;

            WriteLine("shutdown \"Server shutting down\"");
        }

        [ScheduleableTask("Update the Server")]
        public RunningTask? Update() {
            // The updater works on the resolved base directory. A null result, or a task that is
            // not running, leaves the state untouched.
            var res = updater.Update(FullBaseDir);
            if (res is not null && res.State == TaskState.Running)
            {
                // Any state change of the running task returns the app to Stopped.
                res.StateChanged += (object? s, TaskStateChangedEventArgs e) => State = ApplicationState.Stopped;
                State = ApplicationState.Installing;
            }

            return res;
        }

        /// <summary>
        /// Console input goes over RCON, so it needs the client that ServerReady creates. Stop and
        /// Restart check for that client before calling.
        /// </summary>
        public void WriteLine(string message) => rconClient!.SendMessage(message).UnwrapTask();
    }
}
