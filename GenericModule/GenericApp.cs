/*
 * Runs and supervises one external server process whose executable, arguments, console patterns,
 * update stages and stop method all come from module.Settings. Start checks required settings and
 * install state and runs Update if the app has never been updated. Otherwise DoAppStartup resolves
 * the executable, builds the process in SetupProcess, runs pre-start stages and launches it, then
 * may connect RCON and pick a child process to monitor. Lines from stdout, stderr, the UDP logger
 * and RCON pass through HandleOutput, where the regex handlers registered by SetupHandlers track
 * readiness, users, chat, metrics and connecting IPs. StopApplication, Sleep and Kill set State
 * before acting, so ApplicationProcess_Exited can tell a crash from a requested stop and choose to
 * restart, fail or sleep; Update runs its stages on a background task guarded by
 * UpdateBusySemaphore, and Tick counts idle minutes and sends heartbeats.
 */
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RCONPlugin;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using steamcmdplugin;


namespace GenericModule
{
    public sealed partial class GenericApp : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList, IUpdateInterval, IReportMetrics, IDisposable
    {
        /// <summary>
        /// Shared library path that SetupProcess puts at the front of LD_PRELOAD when
        /// UseLinuxIOREDIR is set and the host is not a Docker container. Any existing LD_PRELOAD
        /// value is kept after a colon.
        /// </summary>
        private const string ioredirPath = "/opt/caldanix/amp/ioredir.so";
        private const string LD_PRELOAD = "LD_PRELOAD";
        /// <summary>
        /// Static, so every GenericApp instance shares this client and its default headers.
        /// DownloadFromJQ and GetLatestGithubReleaseUrl use it for their JSON fetches.
        /// </summary>
        private static readonly HttpClient GithubClient = new();
        private readonly ModuleMain module;
        /// <summary>
        /// Names appended to every .autoExclude file that SetupSmartBackupExclusions writes, on top
        /// of the per-directory file list.
        /// </summary>
        private readonly string[] defaultExclusions = ["*.lck", "*.tmp", "*.log", "*.log.gz", "temp", "logs"];
        /// <summary>
        /// Pending connections keyed by the id captured by PreConnectRegex. IPLookup fills in the
        /// IP and UserJoin reads it. Entries older than five minutes are dropped on every
        /// preconnect or IP line.
        /// </summary>
        private readonly ConcurrentDictionary<string, UserLookupEntry> _userLookup = new();
        /// <summary>
        /// Allows one update run at a time. Each exit path of Update's worker releases it only when
        /// CurrentCount is 0, because releasing a full SemaphoreSlim(1, 1) would throw.
        /// </summary>
        private readonly SemaphoreSlim UpdateBusySemaphore = new(1, 1);
        /// <summary>
        /// Applied by PreprocessOutput to every incoming line before any handler sees it. It stays
        /// null when FilterMatchRegex is blank, and output then passes through unchanged.
        /// </summary>
        private Regex FilterMatch;
        /// <summary>
        /// Progress task shown while the app starts or stops. Readiness, the exit handler or
        /// SetupRCON end it and set it back to null, so a new one is only created when none is
        /// open.
        /// </summary>
        private RunningTask CurrentTask = null;
        /// <summary>
        /// Set when a start finds the app not installed. Update's worker reads it after a
        /// successful run and then calls Start.
        /// </summary>
        private bool StartAfterUpdate = false;
        private readonly UniversalSleep SleepServer;
        /// <summary>
        /// Set by SleepServer_Wakeup, so the SleepReady that follows a wake-triggered start does
        /// not send the server straight back to sleep.
        /// </summary>
        private bool SuppressSleepOnStart = false;
        /// <summary>
        /// Kept as a field so MetricsData can list the regex's group names. MetricsData sets it to
        /// null after any exception, which stops metric parsing until SetupHandlers builds it
        /// again.
        /// </summary>
        private Regex MetricsRegex;
        private Regex HideFromConsoleRegex;
        /// <summary>
        /// One-shot override set by the StartApplication update stage. It makes
        /// CheckApplicationInstalled look at the executable even though the update has not finished
        /// yet. The check clears it again.
        /// </summary>
        private bool IgnoreUpdateStageInstallCheck = false;
        private UDPlogger UDPlog;
        private readonly IRconClient RCONClient;
        /// <summary>
        /// Token source for the RCON setup task of the current start. The exit handler cancels it
        /// so a dead process is not polled.
        /// </summary>
        private CancellationTokenSource CurrentStartupCancel;
        /// <summary>
        /// Count of consecutive Ready ticks with no users. Tick sleeps the server when it reaches
        /// SleepDelayMinutes. A wake starts it above zero.
        /// </summary>
        private int SleepEmptyMinutes = 0;

        #region RCON

        /// <summary>
        /// Finds the configured port whose Ref equals the given reference. Returns 0 when no port
        /// has that Ref or the reference is null.
        /// </summary>
        private int GetAppPortFromIndex(string reference)
        {
            return module.Settings.App.Ports.Find((PortRequirement p) => p.Ref == reference)?.Port ?? 0;
        }

        /// <summary>
        /// Looked up again on each read, so a port changed in settings is used by the next RCON
        /// connect.
        /// </summary>
        private int RCONPort => GetAppPortFromIndex(module.Settings.App.AdminPortRef);

        #endregion

        /// <summary>
        /// Order matters: the handlers must exist before any output arrives, and the RCON client
        /// must exist before its data event can be hooked.
        /// </summary>
        public GenericApp(ModuleMain module) : base()
        {
            this.module = module;
            Users = [];

            // Builds the console regex handlers from the current settings.
            SetupHandlers();

            //Set up the Github client
            GithubClient.DefaultRequestHeaders.Add("Accept", "application/json");
            // The headers are added to the shared static client, so they are added again each time
            // an instance is constructed.
            GithubClient.DefaultRequestHeaders.Add("User-Agent", "CaldaNix/AMP_DLM");

            // SleepServer stays null when universal sleep is unsupported. Sleep and Tick test
            // SupportsUniversalSleep before they touch it.
            if (module.Settings.App.SupportsUniversalSleep)
            {
                //Configure the sleep server
                SleepServer = new UniversalSleep(IPAddress.Parse(module.Settings.App.ApplicationIPBinding), GetAppPortFromIndex(module.Settings.App.UniversalSleepSteamQueryPortRef), GetAppPortFromIndex(module.Settings.App.UniversalSleepApplicationUDPPortRef), module.Settings.App.WakeupMode, module.log);

                // A wake (a query or connect on the sleeping ports) restarts the app through
                // SleepServer_Wakeup.
                SleepServer.Wakeup += SleepServer_Wakeup;
                SleepServer.SleepReady += SleepServer_SleepReady;

                // GenericApp_StateChanged is only hooked here. It ends the start task and arms the
                // sleep listener on Ready, so it only runs when sleep is supported.
                StateChanged += GenericApp_StateChanged;
            }

            // The admin method picks the RCON implementation. STDIO, PinballWizard and any other
            // value leave RCONClient null, so DoAppStartup skips SetupRCON and WriteLine handles
            // the method itself.
            switch (module.Settings.App.AdminMethod)
            {
                case GenericModuleConfig.AdminMethods.QuakeRCON:
                    RCONClient = new QuakeRconClient();
                    break;
                case GenericModuleConfig.AdminMethods.GoldSrcRCON:
                    RCONClient = new GoldSrcRconClient();
                    break;
                case GenericModuleConfig.AdminMethods.SourceRCON:
                    RCONClient = new SourceRconClient();
                    break;
                case GenericModuleConfig.AdminMethods.TelnetRCON:
                    // The telnet line ending follows TelnetNewLineType: Windows gives CR LF, Linux
                    // gives LF, and anything else uses the host's Environment.NewLine.
                    RCONClient = new TelnetClient
                    {
                        LoginFormat = module.Settings.App.TelnetLoginFormat,
                        LineEnding = module.Settings.App.TelnetNewLineType switch
                        {
                            GenericModuleConfig.TelnetNewLineType.Windows => "\r\n",
                            GenericModuleConfig.TelnetNewLineType.Linux => "\n",
                            _ => Environment.NewLine
                        }
                    };
                    break;
                case GenericModuleConfig.AdminMethods.BattlEyeRCON:
                    RCONClient = new BattlEyeClient();
                    break;
                case GenericModuleConfig.AdminMethods.WebRCON:
                    RCONClient = new WebRconClient();
                    break;
            }

            // RCON replies are fed into HandleOutput like console lines, so the same handlers see
            // them.
            if (RCONClient != null)
            {
                RCONClient.RConDataReceived += RCONClient_RConDataReceived;
            }

            // Hide loopback login logs in console
            AMPProcess.HiddenSubs["-caldanix_amp_support"] = "-allow_no_lobby_connect";
        }

        /// <summary>
        /// Rebuilds the console handlers from settings. Each pattern is first expanded by
        /// GetTemplatedValue for the current OS. FilterMatch and HideFromConsoleRegex are kept as
        /// fields rather than added as handlers, because they rewrite lines instead of reacting to
        /// them. The field regexes are only assigned when their setting has text.
        /// </summary>
        internal void SetupHandlers()
        {
            // Cleared first so that calling this again after a settings change does not register
            // duplicate handlers.
            MessageHandlers.Clear();
            // The ready regex is only used in RegexMatch mode. RCONConnected readiness comes from
            // SetupRCON, and NoIndicator sets Ready as soon as the process starts.
            if (module.Settings.App.ApplicationReadyMode == GenericModuleConfig.ReadyIndicator.RegexMatch)
            {
                MessageHandlers.Add(new Regex(module.Settings.App.GetTemplatedValue(module.Settings.Console.AppReadyRegex, module.platform.OS)), ApplicationReady);
            }

            if (!string.IsNullOrWhiteSpace(module.Settings.Console.UserJoinRegex))
            {
                MessageHandlers.Add(new Regex(module.Settings.App.GetTemplatedValue(module.Settings.Console.UserJoinRegex, module.platform.OS)), UserJoin);
            }

            if (!string.IsNullOrWhiteSpace(module.Settings.Console.UserLeaveRegex))
            {
                MessageHandlers.Add(new Regex(module.Settings.App.GetTemplatedValue(module.Settings.Console.UserLeaveRegex, module.platform.OS)), UserLeave);
            }

            if (!string.IsNullOrWhiteSpace(module.Settings.Console.UserChatRegex))
            {
                MessageHandlers.Add(new Regex(module.Settings.App.GetTemplatedValue(module.Settings.Console.UserChatRegex, module.platform.OS)), UserChat);
            }

            if (!string.IsNullOrWhiteSpace(module.Settings.Console.ThrowawayMessageRegex))
            {
                // Throwaway lines go to DoNothing, which returns true. Most other handlers return
                // false, and HandleOutput only writes a line to the console when ProcessOutput
                // returns false.
                MessageHandlers.Add(new Regex(module.Settings.App.GetTemplatedValue(module.Settings.Console.ThrowawayMessageRegex, module.platform.OS)), DoNothing);
            }

            if (!string.IsNullOrWhiteSpace(module.Settings.Console.FilterMatchRegex))
            {
                // Not a handler. PreprocessOutput uses it to rewrite each line before matching.
                FilterMatch = new Regex(module.Settings.App.GetTemplatedValue(module.Settings.Console.FilterMatchRegex, module.platform.OS));
            }

            if (!string.IsNullOrWhiteSpace(module.Settings.Console.UpdateAvailableRegex))
            {
                MessageHandlers.Add(new Regex(module.Settings.App.GetTemplatedValue(module.Settings.Console.UpdateAvailableRegex, module.platform.OS)), UpdateAvailable);
            }

            if (!string.IsNullOrWhiteSpace(module.Settings.Console.MetricsRegex))
            {
                // Stored as well as registered, because MetricsData enumerates this regex's group
                // names to decide which metrics to read.
                MetricsRegex = new Regex(module.Settings.App.GetTemplatedValue(module.Settings.Console.MetricsRegex, module.platform.OS));
                MessageHandlers.Add(MetricsRegex, MetricsData);
            }

            if (!string.IsNullOrWhiteSpace(module.Settings.Console.PreConnectRegex))
            {
                MessageHandlers.Add(new Regex(module.Settings.App.GetTemplatedValue(module.Settings.Console.PreConnectRegex, module.platform.OS)), Preconnect);
            }

            if (!string.IsNullOrWhiteSpace(module.Settings.Console.ConnectIPRegex))
            {
                MessageHandlers.Add(new Regex(module.Settings.App.GetTemplatedValue(module.Settings.Console.ConnectIPRegex, module.platform.OS)), IPLookup);
            }

            if (!string.IsNullOrWhiteSpace(module.Settings.Console.HideFromConsoleRegex))
            {
                // Applied by HandleOutput only to the copy written to the console, after the
                // handlers have seen the full line.
                HideFromConsoleRegex = new Regex(module.Settings.App.GetTemplatedValue(module.Settings.Console.HideFromConsoleRegex, module.platform.OS));
            }
        }

        /// <summary>
        /// Attaches a connecting IP to a pending preconnect entry. With an id group it updates only
        /// an existing entry with that id and creates none. Without one it picks the newest entry:
        /// after preconnects at 10:00:00 and 10:00:30, an id-less IP line goes to the 10:00:30
        /// entry.
        /// </summary>
        private bool IPLookup(Match match)
        {
            string ip = match.Groups["ip"].Value;
            string id = match.Groups["id"].Value;


            if (!string.IsNullOrWhiteSpace(id))
            {
                if (_userLookup.TryGetValue(id, out var entry))
                {
                    entry.IP = ip;
                }
            }
            else
            {
                // On an empty dictionary FirstOrDefault yields a default pair whose Value is null,
                // which the check below handles.
                var last = _userLookup.OrderByDescending(e => e.Value.Timestamp).FirstOrDefault().Value;

                if (last != null)
                {
                    last.IP = ip;
                }
            }

            RemoveOldIPLookups();

            // Returns false, so the line is still treated as ordinary console output.
            return false;
        }

        /// <summary>
        /// Records that an id is about to connect, with the current time and no IP yet. A repeat
        /// preconnect for the same id replaces the old entry. A missing id group stores the entry
        /// under the empty string.
        /// </summary>
        private bool Preconnect(Match match)
        {
            string id = match.Groups["id"].Value;

            UserLookupEntry newEntry = new() { Timestamp = DateTime.UtcNow };
            _userLookup[id] = newEntry;

            RemoveOldIPLookups();

            return false;
        }

        /// <summary>
        /// Drops entries whose timestamp is more than five minutes old. ConcurrentDictionary allows
        /// removal while it is being enumerated.
        /// </summary>
        private void RemoveOldIPLookups()
        {
            foreach (var entry in _userLookup.Where(entry => entry.Value.Timestamp.AddMinutes(5) < DateTime.UtcNow))
            {
                _userLookup.TryRemove(entry.Key, out var _);
            }
        }

        /// <summary>
        /// Raised when the sleep listener is ready. It sleeps right away only if SleepOnStart is on
        /// and this start did not come from a wake.
        /// </summary>
        private void SleepServer_SleepReady(object sender, EventArgs e)
        {
            if (module.Settings.Limits.SleepOnStart && !SuppressSleepOnStart)
            {
                module.log.Info("Sleep on start is enabled, sleeping now...");
                SuppressSleepOnStart = false;
                Sleep();
            }
        }

        /// <summary>
        /// Restarts the app after the sleep listener reports a connection. The listener is stopped
        /// before the restart.
        /// </summary>
        private void SleepServer_Wakeup(object sender, WakeupReasonEventArgs e)
        {
            module.log.Info("Server woken up due to {0}", e.WakeReason);

            SleepServer.Stop();

            // Start only launches from Stopped. If the state stayed Sleeping, Start would come
            // back into this method instead of launching.
            State = ApplicationState.Stopped;
            // Begins the idle count partway through. With SleepDelayMinutes 30 and DozeDelay 10
            // the count starts at 20, so Tick reaches the sleep threshold after 10 more empty
            // Ready ticks.
            SleepEmptyMinutes = module.Settings.Limits.SleepDelayMinutes - module.Settings.Limits.DozeDelay;
            // Makes the next SleepServer_SleepReady skip sleep-on-start.
            SuppressSleepOnStart = true;
            // The returned task is not awaited, so a failed start is not reported here.
            Start();
        }

        /// <summary>
        /// Runs on every state change once sleep is supported, but only reacts to a move into
        /// Ready.
        /// </summary>
        private void GenericApp_StateChanged(object sender, ApplicationStateChangeEventArgs e)
        {
            if (e.NextState == ApplicationState.Ready)
            {
                CurrentTask?.End(TaskState.Finished);
                CurrentTask = null;

                // StartTime is set just before the process starts. The elapsed seconds decide
                // whether the sleep listener is armed, because a slow-starting server would keep
                // sleepers waiting too long on wake.
                var startTime = (int)(DateTime.UtcNow.Subtract(StartTime).TotalSeconds);

                module.log.Info("Application started in {0} seconds.", startTime);

                // Example: with SleepStartThresholdSeconds 60, a 75 second start leaves sleep
                // unavailable for this run. A 40 second start arms the listener.
                if (module.Settings.App.SupportsUniversalSleep)
                {
                    if (startTime > module.Settings.Limits.SleepStartThresholdSeconds)
                    {
                        module.log.Info("Application took longer than {0} seconds to start. Sleep will not be available.", module.Settings.Limits.SleepStartThresholdSeconds);
                    }
                    else
                    {
                        //Kick the sleep server off
                        Task.Run(SleepServer.ServerStarted);
                    }
                }
            }

        }

        /// <summary>
        /// Handler for throwaway lines. It changes nothing and returns true.
        /// </summary>
        private static bool DoNothing(Match match)
        {
            return true;
        }

        /// <summary>
        /// Records a chat line in the console as a Chat entry and in the chat log. The sender is
        /// matched by exact name. An unknown sender still gets a console entry, with the name as
        /// SourceId, but no PlayerChats event.
        /// </summary>
        private bool UserChat(Match match)
        {
            string playername = match.Groups["username"].Value;
            string msg = match.Groups["message"].Value;

            SimpleUser u = Users.Find(u => u.Name == playername);

            var entry = new ConsoleEntry()
            {
                Contents = msg,
                Source = playername,
                SourceId = u?.UID ?? playername,
                Type = "Chat",
                Timestamp = DateTime.UtcNow
            };

            AddConsoleEntry(entry);

            module.log.Chat(playername, msg);

            if (u == null)
            {
                // Returns false for unknown senders and true after the event is raised.
                return false;
            }

            PlayerChats?.Invoke(this, new UserChatEventArgs(u, msg));

            return true;
        }

        private bool UserLeave(Match match)
        {
            // The leaving user is looked up by name, then user id, then session id. A group that
            // is absent gives an empty string, which matches no user.
            SimpleUser u = FindUser(match.Groups["username"].Value) ?? FindUser(match.Groups["userid"].Value) ?? FindUser(match.Groups["sessionid"].Value);

            // LastUserLeaves fires only when this removal empties the list. A leave line for a
            // user not in the list changes nothing.
            if (u != null)
            {
                Users.Remove(u);
                UserLeaves?.Invoke(this, new UserEventArgs(u));

                if (Users.Count == 0)
                {
                    LastUserLeaves?.Invoke(this, new UserEventArgs(u));
                }
            }

            // Returns false whether or not a user was found.
            return false;
        }

        /// <summary>
        /// Returns the first user whose Name, Id, UID or SessionID equals the query exactly. Null
        /// or empty queries return null at once, so a missing regex group never matches a user with
        /// an empty field.
        /// </summary>
        private SimpleUser FindUser(string query)
        {
            if (string.IsNullOrEmpty(query))
            {
                return null;
            }

            return Users.Find(u => u.Name == query || u.Id == query || u.UID == query || u.SessionID == query);
        }

        /// <summary>
        /// Attempts to parse an IP address and port, extracting them into an <see cref="IPEndPoint"/>.
        /// Returns <see langword="true"/> if successful; otherwise, <see langword="false"/>.
        /// </summary>
        /// <remarks>
        /// This method supports IPv4 and IPv6 address formats.
        /// Accepted formats include:
        /// <list type="bullet">
        /// <item><description><c>127.0.0.1:25565</c> (IPv4 localhost with port)</description></item>
        /// <item><description><c>[::1]:6971</c> (IPv6 with brackets and port)</description></item>
        /// <item><description><c>::1:6971</c> (IPv6 without brackets, with port)</description></item>
        /// <item><description><c>::ffff:127.0.0.1:6969</c> (IPv6-mapped IPv4 address with port)</description></item>
        /// </list>
        ///
        /// The method will attempt to:
        /// 1. Parse and separate the port from the IP address.
        /// 2. Validate that the IP address is in a recognized format.
        /// 3. Return the corresponding <see cref="IPEndPoint"/> on success.
        /// </remarks>
        private static bool TryGetIPEndpoint(string input, out IPEndPoint? endpoint)
        {
            endpoint = null;

            // Null or empty input returns false with a null endpoint.
            if (string.IsNullOrEmpty(input))
            {
                return false;
            }

            string ipToParse = input;
            int port = 0;

            // Splitting the port off of the IPv4 address (if present).
            int lastColon = input.LastIndexOf(':');

            if (lastColon > -1 && int.TryParse(input[(lastColon + 1)..], out port))
            {
                // Integer parsing accepts a sign, so a trailing -1 parses. It is rejected here
                // together with values above 65535.
                if (port is < 0 or > 65535)
                {
                    return false;
                }

                // Example: [::1]:6971 splits at its last colon into port 6971 and [::1].
                ipToParse = input[..lastColon];
            }

            // Removing IPv6 brackets if present.
            if (ipToParse.Match("\\[(.+?)\\]", out Match match))
            {
                // Keeps only the text inside the first pair of brackets, so [::1] becomes ::1.
                ipToParse = match.Groups[1].Value;
            }

            // Treating IPv6-mapped IPv4 addresses as IPv4 addresses.
            if (ipToParse.StartsWith("::ffff:"))
            {
                ipToParse = ipToParse[7..];
            }

            if (!IPAddress.TryParse(ipToParse, out var ip))
            {
                return false;
            }

            // Port 0 here means no port was found in the input.
            endpoint = new IPEndPoint(ip, port);
            return true;
        }

        /// <summary>
        /// Handler registered for UpdateAvailableRegex. A match changes no state and returns false.
        /// </summary>
        private static bool UpdateAvailable(Match match)
        {
            return false;
        }

        /// <summary>
        /// Makes a lighter version of a hex color: each channel becomes value / 2 + 64, giving a
        /// range of 64 to about 192. Example: FF0000 gives 255/2+64 = 191.5, which Math.Round takes
        /// to the even 192 (C0), and 00 gives 64 (40), so the result is #C04040.
        /// </summary>
        public static string ColorLuminance(string hex)
        {
            // Removes everything but hex digits, including a leading #.
            hex = Regex.Replace(hex, "[^0-9a-fA-F]", "");

            if (hex.Length < 6)
            {
                // Expands short forms, so abc becomes aabbcc. Input with fewer than three hex
                // digits makes this indexing throw.
                hex = "" + hex[0] + hex[0] + hex[1] + hex[1] + hex[2] + hex[2];
            }

            StringBuilder rgb = new StringBuilder("#");
            for (var i = 0; i < 3; i++)
            {
                int c = (int)Math.Round((Convert.ToInt32(hex.Substring(i * 2, 2), 16) / 2.0) + 64.0);

                rgb.Append(c.ToString("X2"));
            }
            return rgb.ToString();
        }

        /// <summary>
        /// Formats the top three bytes of an int as six hex digits and drops the lowest byte.
        /// Example: 0x12345678 gives 123456. Masking with 0xFF keeps negative values in range too.
        /// </summary>
        public static string IntToRGB(int i)
        {
            return ((i >> 24) & 0xFF).ToString("X2") +
                   ((i >> 16) & 0xFF).ToString("X2") +
                   ((i >> 8) & 0xFF).ToString("X2");
        }

        /// <summary>
        /// Reads every named group of MetricsRegex from the matched line and stores each value that
        /// parses as a double under the group's name in Metrics. New metrics get a color derived
        /// from the name's hash. String hash codes are randomized per process in .NET Core, so that
        /// color can change between runs.
        /// </summary>
        private bool MetricsData(Match match)
        {
            if (MetricsRegex == null || MetricsRegex.GetGroupNames().Length == 0)
            {
                return false;
            }

            try
            {
                // GetGroupNames also returns the numbered whole-match group 0. It only becomes a
                // metric if the whole match parses as a number.
                foreach (string group in MetricsRegex.GetGroupNames())
                {
                    if (double.TryParse(match.Groups[group].Value, out var value))
                    {
                        MetricInfo info = Metrics.TryGetValue(group, out var value2) ? value2 : new MetricInfo
                        {
                            Units = group,
                            Color = ColorLuminance(IntToRGB(group.GetHashCode())),
                            Color3 = "#FFF",
                            MaxValue = (int)Math.Ceiling(value)
                        };
                        // Values are rounded up to whole numbers, so 3.2 is stored as 4. MaxValue
                        // keeps the highest value seen since the metric was created.
                        info.RawValue = (int)Math.Ceiling(value);
                        info.MaxValue = Math.Max(info.MaxValue, info.RawValue);
                        Metrics[group] = info;
                    }
                }
            }
            catch
            {
                // Any failure disables metric parsing for the rest of the run. Later calls return
                // at the null check above.
                MetricsRegex = null;
            }

            return false;
        }

        /// <summary>
        /// Adds a user from a join line. The id falls back to the username. The endpoint comes from
        /// an endpoint group, or else from a preconnect entry looked up by name and then by id. A
        /// join whose name or id matches a present user is ignored and raises no events.
        /// </summary>
        private bool UserJoin(Match match)
        {
            IPEndPoint endpoint = null;
            string playerName = match.Groups["username"].Value;
            string playerId = match.Groups["userid"].Success ? match.Groups["userid"].Value : match.Groups["username"].Value;


            if (match.Groups["endpoint"].Success)
            {
                // If the text does not parse, endpoint stays null and the user is added without
                // one.
                TryGetIPEndpoint(match.Groups["endpoint"].Value, out endpoint);
            }
            else
            {
                // Try to find the IP from a preconnect first, e.g. FactorioModule

                if (!_userLookup.TryGetValue(playerName, out var preconnectEntry))
                {
                    // The preconnect IP can be null if no IP line arrived. TryGetIPEndpoint then
                    // returns false and the endpoint stays null.
                    _userLookup.TryGetValue(playerId, out preconnectEntry);
                }

                if (preconnectEntry != null)
                {
                    TryGetIPEndpoint(preconnectEntry.IP, out endpoint);
                }
            }


            var user = new SimpleUser
            {
                Name = playerName,
                Id = playerId,
                JoinTime = DateTime.UtcNow,
                RemoteEndpoint = endpoint,
                SessionID = match.Groups["sessionid"].Value
            };

            if (Users.Exists(u => u.Name == user.Name || u.Id == user.Id))
            {
                return false;
            }

            Users.Add(user);
            UserJoins?.Invoke(this, new UserEventArgs(user));

            // FirstUserJoins fires when this join takes the list from empty to one user.
            if (Users.Count == 1)
            {
                FirstUserJoins?.Invoke(this, new UserEventArgs(user));
            }

            return false;
        }

        /// <summary>
        /// Decides whether the app can start, must be installed first, or cannot be installed. The
        /// result is a flag set that DoAppStartup tests with HasFlag. An executable prefixed with
        /// $PATH/ is searched for in the PATH directories. A relative one is resolved against
        /// RootDir.
        /// </summary>
        private ActionResult<InstallationStatus> CheckApplicationInstalled()
        {
            // Before the first complete update, with update sources configured, install is
            // reported as needed without looking at disk. The StartApplication stage sets the
            // override to bypass this once.
            if (module.Settings.App.UpdateSources.Count != 0 && !module.Settings.App.HasSuccessfullyUpdatedAtLeastOnce && !IgnoreUpdateStageInstallCheck)
            {
                //We haven't completed the update stages at least once - don't even bother checking anything until we have.
                return ActionResult<InstallationStatus>.Success(InstallationStatus.NotInstalledWillInstall);
            }

            IgnoreUpdateStageInstallCheck = false;

            var executable = module.Settings.App.GetTemplatedValue(Environment.OSVersion.Platform switch
            {
                PlatformID.Win32NT => module.Settings.App.ExecutableWin,
                _ => module.Settings.App.ExecutableLinux
            }, module.platform.OS);

            // If required system level utility doesn't exist, we can't do this
            if (Regex.IsMatch(executable, @"^\$PATH[\\\/]", RegexOptions.None))
            {
                // Strips the six-character $PATH/ prefix, so $PATH/java becomes java.
                string fileOnly = executable[6..];
                string dir = Utilities.GetEnvPathContaining(fileOnly);

                if (string.IsNullOrEmpty(dir))
                {
                    var exemessage = "Specified executable '" + fileOnly + "' does not exist in $PATH.";

                    module.log.Error(exemessage);
                    InjectOutput("AMP Updater", exemessage);

                    return ActionResult<InstallationStatus>.FailureReason(exemessage, InstallationStatus.NotInstalledCannotInstall);
                }

                // The found PATH entry replaces the configured value. It is used as a rooted path
                // below.
                executable = dir;
            }

            FileInfo executableFile = new FileInfo(Path.IsPathRooted(executable) ? executable : Path.Combine(module.Settings.App.RootDir, executable));


            //The executable doesn't exist - attempt to update
            if (!executableFile.Exists)
            {
                // With no update sources there is no way to provide a missing executable.
                if (module.Settings.App.UpdateSources.Count == 0)
                {
                    return ActionResult<InstallationStatus>.FailureReason($"Specified executable '{executableFile.FullName} does not exist.", InstallationStatus.NotInstalledCannotInstall);
                }

                // If it's a system level tool, we can't install that
                if (Path.IsPathRooted(executable))
                {
                    var exeMessage = $"Required system-level tool '{executable}' ({executableFile.FullName}) does not exist. Aborting startup.";

                    module.log.Error(exeMessage);
                    InjectOutput("AMP Updater", exeMessage);

                    return ActionResult<InstallationStatus>.FailureReason(
                        $"Required system-level tool '{executable}' does not exist - it may need to be installed manually by the user. Aborting startup.", InstallationStatus.NotInstalledCannotInstall);
                }

                module.log.Info("Specified executable '{0} does not exist. Updating application...", executableFile.FullName);

                return ActionResult<InstallationStatus>.Success(InstallationStatus.NotInstalledWillInstall);
            }

            return ActionResult<InstallationStatus>.Success(InstallationStatus.AlreadyInstalled);
        }

        /// <summary>
        /// Builds the process arguments. Each dynamic setting marked IncludeInCommandLine becomes
        /// one piece, empty pieces are dropped, and the rest are joined by
        /// CommandLineParameterDelimiter and passed to GetCommandLineArgs. Example: format -{0}={1}
        /// and delimiter space give -port=27015 -name=abc. A configured SteamCMD stage with a
        /// non-numeric app id makes the whole result empty.
        /// </summary>
        private string GenerateCommandLineArgs()
        {
            var app = module.Settings.App.UpdateSources.Find(src => src.UpdateSource == GenericModuleConfig.UpdateSteps.SteamCMD);

            var appid = 0;

            if (app != null && !int.TryParse(app.UpdateSourceData, out appid))
            {
                module.log.Error("{0} is not a valid app id for steam.", app.UpdateSourceData);

                return string.Empty;
            }

            // A SkipIfEmpty setting that is missing from Backing is tested against its FieldName,
            // which is not empty, so it passes this filter.
            string formattedParameters = string.Join(module.Settings.App.CommandLineParameterDelimiter,
                module.DynamicSettingSpecs
                    .Where(s => s.IncludeInCommandLine)
                    .Where(s => (!s.SkipIfEmpty) || !string.IsNullOrEmpty(module.Backing.TryGetValue(s.FieldName, out var value) ? value : s.FieldName))
                    .Select(s =>
                    {
                        // Value settings are formatted with ParamFieldName and the stored value,
                        // or an empty value when none is stored.
                        if (!s.IsFlagArgument)
                        {
                            return string.Format(module.Settings.App.CommandLineParameterFormat, s.ParamFieldName,
                                module.Backing.TryGetValue(s.FieldName, out var param) ? param : "");
                        }

                        // Flag settings add FlagValue, or DefaultValue when FlagValue is null,
                        // only when their stored value reads as true. Otherwise they produce an
                        // empty piece.
                        if (!module.Backing.TryGetValue(s.FieldName, out var flag) || !flag.GetBool())
                        {
                            return "";
                        }

                        return s.FlagValue ?? s.DefaultValue;
                    })
                    .Where(s => s != string.Empty));

            var finalArgs = module.Settings.App.GetCommandLineArgs(module.platform.OS, formattedParameters);

            if (module.Settings.App.UDPLogger)
            {
                // Appends the UDP logger's address. This needs UDPlog, which SetupProcess creates
                // before it builds the arguments. The separator between IP and port depends on the
                // Steam app id.
                finalArgs += $" +logaddress_add {UDPlog.ListeningIP}{(appid == 90 ? ' ' : ':')}{UDPlog.ListeningPort}";
            }

            return finalArgs;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ActionResult SetupProcess()
        {
            if (module.Settings.App.UDPLogger)
            {
                // Must run before the StartInfo below, because GenerateCommandLineArgs reads
                // UDPlog's address.
                SetupUDPLogger();
            }

            var executable = module.Settings.App.GetTemplatedValue(Environment.OSVersion.Platform switch
            {
                PlatformID.Win32NT => module.Settings.App.ExecutableWin,
                _ => module.Settings.App.ExecutableLinux
            }, module.platform.OS);

            if (Regex.IsMatch(executable, @"^\$PATH[\\\/]", RegexOptions.None))
            {
                string fileOnly = executable[6..];
                string dir = Utilities.GetEnvPathContaining(fileOnly);

                if (string.IsNullOrEmpty(dir))
                {
                    return ActionResult.FailureReason($"Specified executable '{fileOnly}' does not exist in $PATH.");
                }

                executable = dir;
            }

            var roots = module.Settings.App.GetTemplatedValue(module.Settings.App.RootDir, module.platform.OS);
            var workingDir = module.Settings.App.GetTemplatedValue(module.Settings.App.WorkingDir, module.platform.OS);

            var root = new FileInfo(Path.IsPathRooted(executable) ? executable : Path.Combine(roots, executable));
            var woring = new DirectoryInfo(Path.IsPathRooted(workingDir) ? workingDir : Path.Combine(roots, workingDir));

            // A new id for each launch, exported to the process as AMP_INSTANCE_ID.
            string InstanceId = Guid.NewGuid().ToString("N");

            ApplicationProcess = new AMPProcess
            {
                StartInfo =
                {
                    RedirectStandardOutput = module.Settings.App.HasReadableConsole,
                    RedirectStandardInput = module.Settings.App.HasWriteableConsole,
                    RedirectStandardError = module.Settings.App.HasReadableConsole,
                    ErrorDialog = false,
                    UseShellExecute = false,
                    CreateNoWindow = false,
                    StandardErrorEncoding = module.Settings.App.HasReadableConsole ? Encoding.UTF8 : null,
                    StandardOutputEncoding = module.Settings.App.HasReadableConsole ? Encoding.UTF8 : null,
                    WorkingDirectory = woring.FullName,
                    FileName = root.FullName,
                    Arguments = GenerateCommandLineArgs(),
                    Environment = { ["AMP_INSTANCE_ID"] = InstanceId }
                },
                EnableRaisingEvents = true
            };

            // Configured variables are applied after the defaults and overwrite keys with the same
            // name, including AMP_INSTANCE_ID.
            var environmentVariables = module.Settings.App.GetEnvironmentVariables(module.platform.OS);

            environmentVariables?.ForEach(kvp => ApplicationProcess.StartInfo.EnvironmentVariables[kvp.Key] = kvp.Value);

            if (module.Settings.App.UseLinuxIOREDIR && module.platform.Virtualization != VirtualizationType.Docker)
            {
                // Example: an existing LD_PRELOAD of /x.so becomes the ioredir path, a colon, then
                // /x.so, so the ioredir library loads first.
                ApplicationProcess.StartInfo.EnvironmentVariables[LD_PRELOAD] = ApplicationProcess.StartInfo.EnvironmentVariables.ContainsKey(LD_PRELOAD) ? $"{ioredirPath}:{ApplicationProcess.StartInfo.EnvironmentVariables[LD_PRELOAD]}" : ioredirPath;
                // Tells the preloaded library to redirect the origin path to .virtualhome under
                // the current directory.
                ApplicationProcess.StartInfo.EnvironmentVariables["AMP_IOREDIR_ORIGIN"] = "/home/amp";
                ApplicationProcess.StartInfo.EnvironmentVariables["AMP_IOREDIR_TARGET"] = Path.Combine(Environment.CurrentDirectory, ".virtualhome");
            }

            //AMPProcess doesn't spawn a cmd for console assistance by default - this is becoming less normal these days.
            if (module.Settings.App.Compatibility.HasFlag(GenericModuleConfig.CompatibilityModes.WindowsBufferedConsole))
            {
                ApplicationProcess.Win32RequiresConsoleAssistant = true;
            }

            if (module.Settings.App.Compatibility.HasFlag(GenericModuleConfig.CompatibilityModes.LinuxBufferedConsole))
            {
                ApplicationProcess.LinuxRequiresBufferFix = true;
            }

            if (module.Settings.App.Compatibility.HasFlag(GenericModuleConfig.CompatibilityModes.WindowsUnityCompatibility))
            {
                ApplicationProcess.Win32CAUnityCompatibility = true;
            }

            // Exited only fires because EnableRaisingEvents is set above.
            ApplicationProcess.Exited += ApplicationProcess_Exited;

            if (module.Settings.App.HasReadableConsole)
            {
                ApplicationProcess.OutputDataReceived += ApplicationProcess_OutputDataReceived;

                // stderr goes to the same handler as stdout, so error lines are matched and shown
                // like normal output.
                ApplicationProcess.ErrorDataReceived += ApplicationProcess_OutputDataReceived;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Marks the app Stopped when a SteamCMD progress report says it has finished or failed.
        /// </summary>
        internal void ProgressChange(object sender, steamcmdplugin.Steamcmdhelper.UpdateProgressChangedEventArgs e)
        {
            if (e.Finished || e.Error)
            {
                State = ApplicationState.Stopped;
            }
        }

        /// <summary>
        /// Returns the line with FilterMatch replacements applied, or the input unchanged when no
        /// filter is set.
        /// </summary>
        private string PreprocessOutput(string Input)
        {
            return FilterMatch?.Replace(Input, module.Settings.Console.FilterMatchReplacement) ?? Input;
        }

        /// <summary>
        /// Set once the app is ready when IgnoreSTDOUTAfterRCON is on. DoAppStartup clears it for
        /// each launch. It gates stdout, stderr and UDP logger lines, but not RCON replies.
        /// </summary>
        private bool IgnoreSTDOUT = false;

        private void ApplicationProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (IgnoreSTDOUT)
            {
                return;
            }

            HandleOutput(e.Data);
        }

        /// <summary>
        /// Drops empty lines, applies the filter, and discards any line containing a hidden
        /// substitution value. It then runs the handlers. Only when ProcessOutput returns false is
        /// the line, with HideFromConsoleRegex matches removed, added to the console and log.
        /// </summary>
        private void HandleOutput(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            var output = PreprocessOutput(data);

            if (AMPProcess.HiddenSubs.Values.Any(s => output.Contains(s)))
            {
                return;
            }

            if (!ProcessOutput(output))
            {
                if (HideFromConsoleRegex != null)
                {
                    output = HideFromConsoleRegex.Replace(output, string.Empty);
                }

                var entry = new ConsoleEntry()
                {
                    Contents = output,
                    Source = "Console",
                    Type = "Console",
                    Timestamp = DateTime.UtcNow
                };

                AddConsoleEntry(entry);

                module.log.ConsoleOutput(output);
            }
        }

        /// <summary>
        /// Handler for the ready regex. It resets the consecutive-crash count, so later crashes
        /// start retrying from zero.
        /// </summary>
        private bool ApplicationReady(Match match)
        {
            State = ApplicationState.Ready;
            StartAttempts = 0;
            CurrentTask?.End(TaskState.Finished);
            CurrentTask = null;

            if (module.Settings.App.IgnoreSTDOUTAfterRCON)
            {
                IgnoreSTDOUT = true;
            }

            return false;
        }

        /// <summary>
        /// Counts unexpected exits since the last Ready or clean exit. The exit handler compares it
        /// with AutoRetryCount.
        /// </summary>
        private int StartAttempts = 0;

        /// <summary>
        /// Handles the process exit. The state at exit time decides the outcome: Stopping, Stopped,
        /// Restarting or PreparingToSleep mean the stop was asked for; any other state is a crash.
        /// Users are cleared, RCON is disconnected and the RCON setup is cancelled. The app then
        /// either stays down, goes to sleep, or restarts after three seconds.
        /// </summary>
        private async void ApplicationProcess_Exited(object sender, EventArgs e)
        {
            if (sender is not Process proc)
            {
                return;
            }

            await proc.WaitForExitAsync();

            int exitCode = proc.ExitCode;

            // Examples: Ready or Starting at exit counts as a crash. Restarting is not a crash but
            // still restarts. PreparingToSleep leads to Sleeping.
            bool crashed = State is not (ApplicationState.Stopping or ApplicationState.Stopped or ApplicationState.Restarting or ApplicationState.PreparingToSleep);

            bool tryRestart = crashed || State == ApplicationState.Restarting;
            bool sleeping = State == ApplicationState.PreparingToSleep;

            // Set before the restart below, so Start finds Stopped and launches.
            State = sleeping ? ApplicationState.Sleeping : ApplicationState.Stopped;

            Users.Clear();

            ApplicationProcess = null;

            if (RCONClient?.Connected ?? false)
            {
                RCONClient.Disconnect();
            }

            if (crashed)
            {
                module.log.Warning("The application stopped unexpectedly. Exit code {0}", exitCode);

                // The two special exit codes mark the app Failed, reset the retry count and return
                // before any restart. The first is the code this method treats as a missing
                // runtime.
                switch (exitCode)
                {
                    case -1073741515:
                        State = ApplicationState.Failed;
                        module.log.Warning("Required runtime is missing.");
                        CurrentTask?.End(TaskState.Failed, "A required runtime is missing. This is likely to be a C++ or DirectX runtime. You can install them by running `ampinstmgr DownloadCPPRuntime` in an elevated command prompt.");
                        StartAttempts = 0;
                        return;
                    case 137: // SIGKILL
                        State = ApplicationState.Failed;
                        module.log.Warning("Application was killed by the system. This usually means the system ran out of memory.");
                        CurrentTask?.End(TaskState.Failed, "Application was killed by the system. This usually means the system ran out of memory.");
                        StartAttempts = 0;
                        return;
                    default:

                        // Example with AutoRetryCount 3: the first and second crashes restart, and
                        // the third reaches 3 and marks the app Failed without restarting.
                        StartAttempts++;

                        if (StartAttempts >= module.Settings.Limits.AutoRetryCount)
                        {
                            module.log.Warning("Application failed to start {0} times, not restarting.", module.Settings.Limits.AutoRetryCount);
                            CurrentTask?.End(TaskState.Failed, $"Application failed to start {module.Settings.Limits.AutoRetryCount} times consecutively.");
                            State = ApplicationState.Failed;
                            StartAttempts = 0;

                            return;
                        }

                        // Reached for a crash below the retry limit. The restart happens through
                        // tryRestart further down.
                        CurrentTask?.End(TaskState.Failed, $"Application stopped unexpectedly with exit code {proc.ExitCode}.");

                        break;
                }
            }
            else
            {
                StartAttempts = 0;
                CurrentTask?.End(TaskState.Finished);
            }

            CurrentTask = null;

            // Stops a pending SetupRCON for the dead process. A fresh source replaces it, and
            // DoAppStartup creates its own on the next launch anyway.
            if (CurrentStartupCancel != null)
            {
                CurrentStartupCancel.Cancel(false);
                CurrentStartupCancel = new CancellationTokenSource();
            }

            if (sleeping)
            {
                // Only reached when the stop came from Sleep, after the process is gone.
                SleepServer.Sleep();
            }

            if (tryRestart)
            {
                // Pause between exit and relaunch. Start's result is not checked.
                await Task.Delay(3000);

                Start();
            }
        }

        #region Server Control

        [ScheduleableTask("Start the application")]
        public Task<ActionResult> Start()
        {
            var reqSchema = module.DynamicSettingSpecs.Where(d => d.Required).Where(d => string.IsNullOrWhiteSpace(module.Settings.App.AppSettings.ValueOrDefault(d.FieldName)?.ToString()));

            if (reqSchema.Any())
            {
                return ActionResult.FailureReason($"The following settings have no value, but are required for this application: {string.Join(",", reqSchema.Select(m => m.DisplayName))}. Please fill in these settings before starting the server.", module.Settings.Meta.ExtraSetupStepsURI);
            }

            if (!module.Settings.App.HasSuccessfullyUpdatedAtLeastOnce)
            {
                StartAfterUpdate = true;
                // Update sees StartAfterUpdate and calls Start again once all stages succeed.
                Update();

                return ActionResult.Success;
            }

            if (State == ApplicationState.Failed)
            {
                StartAttempts = 0;
                State = ApplicationState.Stopped;
            }

            if (State == ApplicationState.Sleeping)
            {
                // Waking through the sleep handler stops the listener, sets Stopped and calls
                // Start again.
                SleepServer_Wakeup(this, new WakeupReasonEventArgs(GenericModuleConfig.SleepWakeupModes.ManualWake));

                return ActionResult.Success;
            }

            if (State == ApplicationState.Stopped)
            {
                try
                {
                    ActionResult r = DoAppStartup();

                    if (!r.Status)
                    {
                        // A failed startup leaves the app Failed, so the next Start resets the
                        // retry count.
                        State = ApplicationState.Failed;
                    }

                    return r;
                }
                catch (Exception e)
                {
                    module.log.WriteException(e);

                    // Covers exceptions from DoAppStartup, such as a rethrown process start error
                    // or an unparsable IP binding.
                    return ActionResult.FailureReason("AMP was unable to start the application. Possible causes may include insufficient permissions to load the executable, or the file not being correctly flagged as being an executable file. Check AMPs logs for more information.");
                }
            }

            return ActionResult.FailureReason($"App not in proper state for startup. Expected Failed, Sleeping or Stopped. State was {State}");
        }

        /// <summary>
        /// Runs the configured pre-start stages in order through PerformUpdateStage, waiting for
        /// running tasks to complete. The first failing stage without SkipOnFailure, or any
        /// exception, sets Failed and returns. One-shot stages are removed only after all stages
        /// succeed.
        /// </summary>
        private async Task<ActionResult> RunPrestartTasks()
        {
            module.log.Debug("Running application pre-start tasks...");

            foreach (var stage in module.Settings.App.PreStartStages)
            {
                try
                {
                    ActionResult preStartTask = await PerformUpdateStage(stage);

                    if (preStartTask is RunningTask task)
                    {
                        await task.WaitForCompletionAsync();
                    }

                    if (preStartTask.Status || stage.SkipOnFailure)
                    {
                        continue;
                    }

                    State = ApplicationState.Failed;

                    return ActionResult.FailureReason(preStartTask.Reason);
                }
                catch (Exception ex)
                {
                    module.log.Error("Error performing pre-start stage {0}", stage.UpdateStageName);
                    module.log.WriteException(ex);

                    State = ApplicationState.Failed;

                    return ActionResult.FailureReason("Error performing pre-start stage");
                }
            }

            //Prune out one-shots
            module.Settings.App.PreStartStages.RemoveAll(s => s.OneShot);

            module.log.Debug("Finished pre-start tasks.");

            return ActionResult.Success;
        }

        /// <summary>
        /// Launches the app. In order, it checks install state, refreshes the random password,
        /// validates the IP binding, builds the process, saves settings, runs pre-start stages,
        /// starts the process and its output readers, sets up readiness, and starts RCON and child
        /// monitoring. With IsUpdating set, the state ends at RestartPending for the update stages
        /// that follow.
        /// </summary>
        private ActionResult DoAppStartup(bool IsUpdating = false)
        {
            // Cleared so the new process's output is read again.
            IgnoreSTDOUT = false;

            var installedStatus = CheckApplicationInstalled();

            if (!installedStatus.Result.HasFlag(InstallationStatus.AlreadyInstalled))
            {
                // A missing app that can be installed runs Update, which starts the app
                // afterwards. One that cannot be installed returns the check's failure.
                StartAfterUpdate = installedStatus.Result.HasFlag(InstallationStatus.WillInstall);
                //We need to install the application now
                return StartAfterUpdate ? Update() : installedStatus;
            }

            if (installedStatus.Result == InstallationStatus.NotInstalledCannotInstall)
            {
                State = ApplicationState.Failed;

                return installedStatus;
            }

            State = ApplicationState.Starting;

            // Generating random password
            if (module.Settings.App.UseRandomAdminPassword)
            {
                // A new password is made for every start unless PersistRandomPassword is set and a
                // password already exists.
                if (string.IsNullOrWhiteSpace(module.Settings.App.RemoteAdminPassword) || !module.Settings.App.PersistRandomPassword)
                {
                    module.Settings.App.RemoteAdminPassword = Guid.NewGuid().ToString("n");
                }
            }

            // With ForceIPBinding, wildcard and loopback bindings are refused. An unparsable
            // binding makes IPAddress.Parse throw, and Start catches that.
            if (IPAddress.Parse(module.Settings.App.ApplicationIPBinding).Equals(IPAddress.Any) ||
                IPAddress.Parse(module.Settings.App.ApplicationIPBinding).Equals(IPAddress.IPv6Any) ||
                IPAddress.Parse(module.Settings.App.ApplicationIPBinding).Equals(IPAddress.Loopback) ||
                IPAddress.Parse(module.Settings.App.ApplicationIPBinding).Equals(IPAddress.IPv6Loopback))
            {
                if (module.Settings.App.ForceIPBinding)
                {
                    State = ApplicationState.Failed;

                    return ActionResult.FailureReason("You must select a specific IP address for this server to function correctly in AMP. Loopback/Any IP addresses are not supported. You can change this setting under Configuration -> Security and Privacy -> Application IP Binding.");
                }
            }

            // An IPv6 binding is refused when the app does not support IPv6.
            if (IPAddress.Parse(module.Settings.App.ApplicationIPBinding).AddressFamily == AddressFamily.InterNetworkV6 &&
                !module.Settings.App.SupportsIPv6)
            {
                State = ApplicationState.Failed;

                return ActionResult.FailureReason("You must select an IPv4 address for this server to function correctly in AMP. You can change this setting under Configuration -> Security and Privacy -> Application IP Binding.");
            }

            ActionResult setuppy = SetupProcess();

            if (!setuppy.Status)
            {
                return setuppy;
            }

            // Persists settings changed above, such as a new random password, before pre-start
            // stages run and the process launches.
            module.SaveChanges();

            // Pre-start stages run to completion here, before the process is started.
            if (RunPrestartTasks().UnwrapTask() is var r && !r.Status)
            {
                return r;
            }

            // Taken just before launch. GenericApp_StateChanged uses it to measure the startup
            // time.
            StartTime = DateTime.UtcNow;

            try
            {
                ApplicationProcess.Start();
            }
            catch
            {
                // The exception goes on to Start's catch after the state is marked Failed.
                State = ApplicationState.Failed;

                throw;
            }

            if (module.Settings.App.HasReadableConsole)
            {
                // Asynchronous line reading can only begin after the process has started.
                ApplicationProcess.BeginOutputReadLine();
                ApplicationProcess.BeginErrorReadLine();
            }

            State = ApplicationState.Started;

            switch (module.Settings.App.ApplicationReadyMode)
            {
                case GenericModuleConfig.ReadyIndicator.NoIndicator:
                    // Without a ready indicator the app counts as ready as soon as it launches.
                    State = ApplicationState.Ready;
                    break;
                default:
                    // RapidStartup skips the start task. An existing task, such as a restart's, is
                    // kept.
                    if (!module.Settings.App.RapidStartup && CurrentTask == null)
                    {
                        CurrentTask = module.taskManager.CreateTask("Starting " + module.Settings.App.DisplayName + "...");
                    }
                    break;
            }

            // Early initialisation of RCON for applications that allow it.
            if (RCONClient != null)
            {
                // Each launch gets its own token, so the exit handler can cancel just this RCON
                // setup.
                CurrentStartupCancel = new CancellationTokenSource();

                Task.Run(() => SetupRCON(CurrentStartupCancel.Token));
            }

            if (!string.IsNullOrWhiteSpace(module.Settings.App.MonitorChildProcessName) && module.platform.OS != SupportedOS.Windows) //Doesn't work on Windows
            {
                ToMonitor = null;
                // Runs on this thread and can take up to ten three-second attempts, so startup
                // returns only after monitoring is set up or given up.
                SetupChildProcessMonitor();
            }

            if (IsUpdating)
            {
                // Set after Started or Ready so the WaitForStartupComplete update stage can tell
                // the launch has happened.
                State = ApplicationState.RestartPending;
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// The process picked by SetupChildProcessMonitor. KillChildProcesses and SendSignal use it
        /// as the root of the tree to signal.
        /// </summary>
        Process ToMonitor;

        /// <summary>
        /// Looks for the real server process when the launched executable starts another one. Up to
        /// ten times, three seconds apart, it lists processes with ps and keeps the largest-memory
        /// one whose command matches MonitorChildProcessName. When MonitorDirectChildOnly is set,
        /// that process must be a descendant of the launched one. The first match found is handed
        /// to ApplicationProcess.UpdateMonitorProc.
        /// </summary>
        private void SetupChildProcessMonitor()
        {
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    Thread.Sleep(3000);

                    IEnumerable<Process> existing = [];

                    if (module.Settings.App.MonitorDirectChildOnly)
                    {
                        // Gathers all descendants of the launched process. With none, monitoring
                        // is abandoned without further attempts.
                        existing = (ApplicationProcess?
                            .GetChildren()
                            .Flatten(p => p.GetChildren()) ?? []);

                        if (!existing.Any())
                        {
                            module.log.Debug("Process ID {0} has no children to monitor.", ApplicationProcess?.Id);

                            return;
                        }
                    }

                    // Each ps line holds pid, resident memory and full command.
                    var p = Utilities.GetUtilityOutput("ps", "-eo pid,rss,cmd --no-headers");
                    var output = p.Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries);

                    // The setting is escaped while being templated before it is used as a regex.
                    Regex desired = new Regex(module.Settings.App.GetEscapedTemplatedValue(module.Settings.App.MonitorChildProcessName, module.platform.OS));

                    module.log.Debug("Looking for child process with regex: '{0}'", desired);

                    if (module.Settings.App.DumpFullChildProcessTree)
                    {
                        module.log.Debug("Full process list:\n{0}", p);
                    }

                    int chosen = 0;
                    int mem = 0;

                    foreach (var line in output)
                    {
                        var processMatch = ParsePsOutput().Match(line);

                        // Skips lines that do not parse, commands that do not match, and pid 0.
                        if (!processMatch.Success || !desired.Match(processMatch.Groups[3].Value).Success || !int.TryParse(processMatch.Groups[1].Value, out var pidFound) || pidFound == 0)
                        {
                            continue;
                        }

                        _ = int.TryParse(processMatch.Groups[2].Value, out var requested);

                        if (requested <= mem)
                        {
                            continue;
                        }

                        // With MonitorDirectChildOnly, a larger match that is not a descendant is
                        // passed over.
                        if (module.Settings.App.MonitorDirectChildOnly && existing.FirstOrDefault(p => p.Id == pidFound) == null)
                        {
                            module.log.Debug("Process ID {0} is not found in any child process ID and GenericModule.App.MonitorDirectChildOnly is set to 'true'.", pidFound);

                            continue;
                        }

                        mem = int.Parse(processMatch.Groups[2].Value);
                        chosen = pidFound;
                    }

                    if (chosen != 0)
                    {
                        try
                        {
                            ToMonitor = Process.GetProcessById(chosen);
                        }
                        catch
                        {
                            Utilities.DefaultLogger.Warning("Tried to get information for PID {0}, but failed.", chosen);
                            // Continues with the next attempt of the outer loop, for example when
                            // the chosen process exited before it could be opened.
                            continue;
                        }

                        if (ToMonitor != null)
                        {
                            ApplicationProcess.UpdateMonitorProc(ToMonitor);

                            module.log.Debug("Updated monitoring process to {0} ({1})", ToMonitor.Id, ToMonitor.ProcessName);
                            break;
                        }
                    }
                }
                catch
                {
                    // Any error in an attempt is logged and the next attempt runs after its
                    // three-second pause.
                    module.log.Warning("Failed to update child process.");
                }

                if (ToMonitor != null)
                {
                    break;
                }
            }

            if (ToMonitor == null)
            {
                module.log.Debug("Failed to find a child process to monitor.");
            }
        }

        #endregion

        #region RCON

        /// <summary>
        /// Returns either the result of hashing the users's remote admin password with MD5, or the admin
        /// password itself depending on the current Gamemodule config.
        /// </summary>
        private string TransformedPassword => module.Settings.App.AdminLoginTransform switch
        {
            GenericModuleConfig.RCONPasswordTransform.MD5_Upper => Utilities.CalculateStringMD5Sum(module.Settings.App.RemoteAdminPassword).ToUpperInvariant(),
            GenericModuleConfig.RCONPasswordTransform.MD5_Lower => Utilities.CalculateStringMD5Sum(module.Settings.App.RemoteAdminPassword).ToLowerInvariant(),
            GenericModuleConfig.RCONPasswordTransform.Prefix => module.Settings.App.LoginTransformPrefix + module.Settings.App.RemoteAdminPassword,
            _ => module.Settings.App.RemoteAdminPassword,
        };

        /// <summary>
        /// Connects RCON after RCONConnectDelaySeconds. It uses loopback, or the app's bound
        /// address in AutomaticWanlan mode when that parses and is not Any. It then polls
        /// StartupCheck every five seconds, up to 1440 times, which is 1440 × 5 = 7200 seconds (two
        /// hours). In RCONConnected mode, reaching that limit marks the app Failed, and otherwise a
        /// successful check marks it Ready.
        /// </summary>
        private async Task SetupRCON(CancellationToken CancelToken)
        {
            module.log.Debug("Setting up {0} RCON...", RCONClient.GetType().Name);

            try
            {
                // Explicitly specified or not, NAT port forwarding is implemented on the host. Therefore, we use loopback if nothing or '0.0.0.0' is specified. Fixes #4406.
                var host = IPAddress.Loopback;
                if (module.Settings.App.RCONSelectIPMethod is GenericModuleConfig.SelectIPMode.AutomaticWanlan)
                {
                    var ip = IPAddress.TryParse(module.Settings.App.ApplicationIPBinding, out var parsedIP) && !parsedIP.Equals(IPAddress.Any)
                        ? parsedIP
                        : IPAddress.Loopback;

                    host = ip;
                }

                // The wait is tied to the start's token, so a process exit during the delay ends
                // the setup through OperationCanceledException.
                await Task.Delay(TimeSpan.FromSeconds(module.Settings.App.RCONConnectDelaySeconds), CancelToken);

                await RCONClient.Connect(host, RCONPort, TransformedPassword, CancelToken);

                int connectionChecks = 0;

                //RCON is ready when we are connected AND one successful message has been retrieved
                while (!RCONClient.StartupCheck && connectionChecks < 1440)
                {
                    await Task.Delay(5000, CancelToken);

                    if (CancelToken.IsCancellationRequested)
                    {
                        module.log.Debug("Cancelled RCON setup due to cancellation.");

                        return;
                    }

                    connectionChecks++;
                }

                // Only RCONConnected mode treats the timeout as a failure. Other modes carry on
                // past it.
                if (module.Settings.App.ApplicationReadyMode == GenericModuleConfig.ReadyIndicator.RCONConnected && connectionChecks >= 1440)
                {
                    module.log.Warning("RCON failed to connect after 2 hours. Aborting.");

                    State = ApplicationState.Failed;

                    return;
                }

                // This is the ready signal in RCONConnected mode, and it replaces the start task.
                if (module.Settings.App.ApplicationReadyMode == GenericModuleConfig.ReadyIndicator.RCONConnected)
                {
                    CurrentTask?.End(TaskState.Finished);
                    State = ApplicationState.Ready;
                }

                // In RegexMatch mode ApplicationReady handles this instead, so STDOUT is not muted
                // before the ready line is seen.
                if (module.Settings.App.ApplicationReadyMode != GenericModuleConfig.ReadyIndicator.RegexMatch && module.Settings.App.IgnoreSTDOUTAfterRCON)
                {
                    IgnoreSTDOUT = true;
                }
            }
            catch (OperationCanceledException)
            {
                if (CancelToken.IsCancellationRequested)
                {
                    module.log.Debug("Cancelled RCON setup due to cancellation.");

                    return;
                }
            }
        }

        /// <summary>
        /// RCON responses use the same output path as console lines and are not muted by
        /// IgnoreSTDOUT.
        /// </summary>
        private void RCONClient_RConDataReceived(object sender, EventArgs<IRconPacket> e)
        {
            HandleOutput(e.Data.Body);
        }

        /// <summary>
        /// Replaces any previous UDP logger with one listening on the app's bound address, or on
        /// loopback when that address is Any. A failure marks the app Failed and rethrows through
        /// SetupProcess and DoAppStartup to Start.
        /// </summary>
        private void SetupUDPLogger()
        {
            if (UDPlog != null)
            {
                UDPlog.Dispose();
                UDPlog = null;
            }

            // Explicitly specified or not, NAT port forwarding is implemented on the host. Therefore, we use loopback if nothing or '0.0.0.0' is specified. Fixes #4406.
            var host = IPAddress.Parse(module.Settings.App.ApplicationIPBinding).Equals(IPAddress.Any) ?
                IPAddress.Loopback
                : IPAddress.Parse(module.Settings.App.ApplicationIPBinding);

            try
            {
                UDPlog = new UDPlogger(host);
                UDPlog.MessageReceived += UDPlogger_MessageReceived;
                UDPlog.Listen();

                module.log.Debug("UDP logger listener started on {0}:{1}", UDPlog.ListeningIP, UDPlog.ListeningPort);
            }
            catch
            {
                State = ApplicationState.Failed;

                throw;
            }
        }

        /// <summary>
        /// UDP log lines are muted together with STDOUT once IgnoreSTDOUT is set.
        /// </summary>
        private void UDPlogger_MessageReceived(object sender, string e)
        {
            if (IgnoreSTDOUT)
            {
                return;
            }

            HandleOutput(e);
        }

        #endregion

        #region Power Control

        /// <summary>
        /// Stops using the configured exit method without restarting or sleeping.
        /// </summary>
        [ScheduleableTask("Stop the application")]
        public void Stop()
        {
            StopApplication();
        }

        public override bool SupportsSleep => module.Settings.App.SupportsUniversalSleep;

        /// <summary>
        /// Puts the server to sleep. From Stopped it sleeps at once. From Ready it stops the
        /// process in PreparingToSleep, and the exit handler then moves to Sleeping and starts the
        /// listener. Throws when sleep is unsupported, and fails if already asleep, if the listener
        /// is unavailable, or in any other state.
        /// </summary>
        public Task<ActionResult> Sleep()
        {
            if (!module.Settings.App.SupportsUniversalSleep)
            {
                throw new NotSupportedException();
            }

            if (State == ApplicationState.Sleeping || State == ApplicationState.PreparingToSleep)
            {
                return ActionResult.FailureReason("Server is already sleeping or preparing to sleep.");
            }

            if (!SleepServer.IsAvailable)
            {
                return ActionResult.FailureReason("Sleep server is not ready (Has the application been started at least once?)");
            }

            switch (State)
            {
                case ApplicationState.Stopped:
                    State = ApplicationState.Sleeping;
                    return SleepServer.Sleep();
                case ApplicationState.Ready:
                    State = ApplicationState.PreparingToSleep;
                    StopApplication(false, true);

                    return ActionResult.Success;
                default:
                    return ActionResult.FailureReason($"The server can only be put to sleep from either the 'Stopped' or 'Ready' states. Current state is {State}");
            }
        }

        /// <summary>
        /// Stops in the Restarting state. The exit handler then starts the app again after three
        /// seconds.
        /// </summary>
        [ScheduleableTask("Restart the application")]
        public void Restart()
        {
            StopApplication(true);
        }

        /// <summary>
        /// Sets Restarting, PreparingToSleep or Stopping before signalling, because the exit
        /// handler uses that state to tell the stop from a crash. A missing process goes straight
        /// to Stopped, since no exit event would follow. Does nothing when already Stopped.
        /// </summary>
        public void StopApplication(bool andRestart = false, bool andSleep = false)
        {
            if (State != ApplicationState.Stopped)
            {
                // Without a process, no exit event will end the stop, so the state is set to
                // Stopped directly.
                if (ApplicationProcess == null)
                {
                    State = ApplicationState.Stopped;
                    return;
                }

                State = andRestart
                    ? ApplicationState.Restarting 
                    : andSleep
                        ? ApplicationState.PreparingToSleep 
                        : ApplicationState.Stopping;

                // The task text uses the state name, for example Restarting followed by the
                // display name.
                if (CurrentTask == null)
                {
                    CurrentTask = module.taskManager.CreateTask($"{State} {module.Settings.App.DisplayName}...");
                }

                // On Linux a specific ExitMethodLinux takes priority. Example: ExitMethodLinux
                // SIGTERM with ExitMethod String sends SIGTERM on Linux and the string elsewhere.
                var exitMethod = OperatingSystem.IsLinux() && module.Settings.App.ExitMethodLinux != GenericModuleConfig.ExitMethod.None ? module.Settings.App.ExitMethodLinux : module.Settings.App.ExitMethod;
                switch (exitMethod)
                {
                    case GenericModuleConfig.ExitMethod.EndStream:
                        // Input-based methods only work with redirected stdin. Without it nothing
                        // is sent and only the exit timeout can end the process.
                        if (ApplicationProcess.StartInfo.RedirectStandardInput)
                        {
                            ApplicationProcess.StandardInput.Close();
                        }
                        break;
                    case GenericModuleConfig.ExitMethod.Esc:
                        //Escape key
                        if (ApplicationProcess.StartInfo.RedirectStandardInput)
                        {
                            ApplicationProcess.StandardInput.Write((char)27);
                        }
                        break;
                    case GenericModuleConfig.ExitMethod.CtrlC:

                        //Control-C
                        if (ApplicationProcess.StartInfo.RedirectStandardInput)
                        {
                            ApplicationProcess.StandardInput.Write((char)(0x3));

                            if (Environment.OSVersion.Platform is PlatformID.Win32NT)
                            {
                                //This only works on Windows
                                ApplicationProcess.SendWin32CTRLC();
                            }
                        }
                        break;
                    case GenericModuleConfig.ExitMethod.CtrlD:

                        //Control-D
                        if (ApplicationProcess.StartInfo.RedirectStandardInput)
                        {
                            ApplicationProcess.StandardInput.Write((char)(0x4));
                        }
                        break;
                    case GenericModuleConfig.ExitMethod.Kill:
                        Kill();
                        break;
                    case GenericModuleConfig.ExitMethod.String:
                        // Escapes in ExitString such as \n become real characters. WriteLine then
                        // sends the text by the configured admin method, so it may go to RCON
                        // rather than stdin.
                        WriteLine(Regex.Unescape(module.Settings.App.ExitString));
                        break;
                    case GenericModuleConfig.ExitMethod.WM_CLOSE:
                        ApplicationProcess.CloseMainWindow();
                        break;
                    case GenericModuleConfig.ExitMethod.WM_QUIT:
                        WinQuit();
                        break;
                    case GenericModuleConfig.ExitMethod.WriteToFile:
                        try
                        {
                            // Write errors are ignored, leaving the exit timeout as the only
                            // fallback.
                            File.WriteAllText(Path.Combine(module.Settings.App.RootDir, module.Settings.App.ExitFile),
                                module.Settings.App.ExitString);
                        }
                        catch
                        {
                        }

                        break;
                    case GenericModuleConfig.ExitMethod.OS_CLOSE:
                        if (Environment.OSVersion.Platform is PlatformID.Win32NT)
                        {
                            WinQuit();
                        }
                        else
                        {
                            // Non-Windows hosts get SIGINT for OS_CLOSE.
                            SendSignal(GenericModuleConfig.ExitMethod.SIGINT);
                        }
                        break;
                    case GenericModuleConfig.ExitMethod.SIGINT:
                    case GenericModuleConfig.ExitMethod.SIGTERM:
                    case GenericModuleConfig.ExitMethod.SIGKILL:
                        // The enum name becomes the kill option, for example -SIGTERM followed by
                        // the pid.
                        SendSignal(exitMethod);
                        break;
                }

                RCONClient?.Disconnect();

                // A positive ExitTimeout starts a watcher that forces the exit after that many
                // seconds.
                if (module.Settings.App.ExitTimeout > 0)
                {
                    Task.Run(() => HandleExitTimeout(module.Settings.App.ExitTimeout));
                }
            }
        }

        /// <summary>
        /// Windows stop: sends Ctrl-C, runs taskkill for the pid, and after 2.5 seconds kills the
        /// process if it is still running.
        /// </summary>
        private void WinQuit()
        {
            if (State != ApplicationState.Stopped && ApplicationProcess != null)
            {
                ApplicationProcess.SendWin32CTRLC();

                Utilities.RunUtility("taskkill.exe", $"/F /IM /PID {ApplicationProcess.Id}");

                Task.Run(async () =>
                {
                    await Task.Delay(2500);

                    if (!ApplicationProcess.HasExited)
                    {
                        ApplicationProcess.Kill();
                    }
                });
            }
        }

        /// <summary>
        /// Waits up to the given number of seconds for the process that was stopping, then kills it
        /// if it is still running. On Linux the process tree first gets SIGKILL. Returns at once
        /// when the app is already Stopped or has no process.
        /// </summary>
        private async Task HandleExitTimeout(int seconds)
        {
            if (State == ApplicationState.Stopped || ApplicationProcess == null)
            {
                return;
            }

            // The process being stopped is kept: by the time the wait ends, a wake or restart may
            // already have started the next one.
            var stopping = ApplicationProcess;

            try
            {
                if (stopping != null)
                {
                    await stopping.WaitForExitAsync(seconds * 1000);
                }

                if (stopping?.HasExited == false) // Wait for timeout elapsed.
                {
                    module.log.Warning("Application failed to stop after {0} seconds. Terminating...", seconds);

                    if (OperatingSystem.IsLinux())
                    {
                        SendSignal(GenericModuleConfig.ExitMethod.SIGKILL);
                    }

                    stopping?.Kill();
                }
            }
            catch
            {
                stopping?.Kill();
            }
        }

        /// <summary>
        /// Sends a signal to the monitored process tree and then to the launched process. If
        /// anything throws outside the inner catch, both processes are killed directly.
        /// </summary>
        private void SendSignal(GenericModuleConfig.ExitMethod method)
        {
            try
            {
                KillChildProcesses(method);

                try
                {
                    Utilities.RunUtility(Utilities.UnixUtils.kill, $"-{method} {ApplicationProcess.Id}");
                }
                catch (Exception ex)
                {
                    module.log.Debug("Error sending signal to process {0}", ApplicationProcess.Id);
                    module.log.WriteException(ex);
                }
            }
            catch (Exception ex)
            {
                module.log.Debug("Error sending signal to process tree.");
                module.log.WriteException(ex);

                try
                {
                    if (ToMonitor?.HasExited == false)
                    {
                        ToMonitor.Kill();
                    }
                }
                catch { }

                try
                {
                    if (ApplicationProcess?.HasExited == false)
                    {
                        ApplicationProcess?.Kill();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Signals, in order, every descendant of the monitored process, the monitored process
        /// itself, and then every descendant of the launched process. There is a one-second pause
        /// after each descendant, so three descendants hold this thread for at least three seconds.
        /// Returns without signalling anything when no process is monitored.
        /// </summary>
        private void KillChildProcesses(GenericModuleConfig.ExitMethod method)
        {
            if (ToMonitor == null) return;

            foreach (var pChild in ToMonitor.GetChildren().Flatten(p => p.GetChildren()))
            {
                try
                {
                    Utilities.RunUtility(Utilities.UnixUtils.kill, $"-{method} {pChild.Id}");
                }
                catch (Exception ex)
                {
                    module.log.Debug("Error sending signal to process {0} ({1})", pChild.Id, pChild.ProcessName);
                    module.log.WriteException(ex);
                }

                Thread.Sleep(1000);
            }

            try
            {
                Utilities.RunUtility(Utilities.UnixUtils.kill, $"-{method} {ToMonitor.Id}");
            }
            catch (Exception ex)
            {
                module.log.Debug("Error sending signal to process {0}", ToMonitor.Id);
                module.log.WriteException(ex);
            }

            // Returns when ApplicationProcess is null, since the null-conditional chain then
            // yields null.
            if (ApplicationProcess?.GetChildren().Flatten(p => p.GetChildren()) is not { } enumerable)
            {
                return;
            }

            foreach (var pChild in enumerable)
            {
                try
                {
                    Utilities.RunUtility(Utilities.UnixUtils.kill, $"-{method} {pChild.Id}");
                }
                catch (Exception ex)
                {
                    module.log.Debug("Error sending signal to process {0} ({1})", pChild.Id, pChild.ProcessName);
                    module.log.WriteException(ex);
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Forces the app down. Setting Stopping first makes the exit handler treat the exit as
        /// requested, not as a crash. With no process the state goes straight to Stopped.
        /// </summary>
        public void Kill()
        {
            if (State != ApplicationState.Stopped)
            {
                RCONClient?.Disconnect();
                State = ApplicationState.Stopping;

                if (OperatingSystem.IsLinux())
                {
                    SendSignal(GenericModuleConfig.ExitMethod.SIGKILL);
                }

                ApplicationProcess?.Kill();

                if (ApplicationProcess == null)
                {
                    State = ApplicationState.Stopped;
                }
            }
        }






        #endregion

        public int MaxUsers => module.Settings.App.MaxUsers;

        public String ApplicationName => module.Settings.App.DisplayName;

        public string ModuleName => "Generic Module";

        /// <summary>
        /// Sends a command by the configured admin method. STDIO writes a line to stdin,
        /// PinballWizard sends nothing, and other methods use RCON and block until the send
        /// completes. Does nothing while Stopped or without a process.
        /// </summary>
        [ScheduleableTask("Send a command to rcon/console")]
        public void WriteLine(string message)
        {
            if (State == ApplicationState.Stopped || ApplicationProcess == null)
            {
                return;
            }

            if (module.Settings.App.AdminMethod == GenericModuleConfig.AdminMethods.STDIO)
            {
                // This method bypasses the console interface in AMP.

                if (ApplicationProcess.StartInfo.RedirectStandardInput)
                {
                    ApplicationProcess.StandardInput.WriteLine(message);
                    ApplicationProcess.StandardInput.Flush();
                }
                else
                {
                    module.log.Error("Tried to send to STDIO on a process that does not receive console input.");
                }

                return;
            }

            if (module.Settings.App.AdminMethod == GenericModuleConfig.AdminMethods.PinballWizard)
            {
                return;
            }

            if (RCONClient == null)
            {
                module.log.Error("RCONClient isn't set up!");

                return;
            }

            module.log.Debug("Sending RCON command: {0}", message);

            RCONClient.SendMessage(message).UnwrapTask();
        }

        /// <summary>
        /// Changed by the join and leave handlers and cleared by the exit handler. UserJoin keeps
        /// names and ids unique.
        /// </summary>
        public List<SimpleUser> Users { get; private set; }

        [ScheduleableEvent("A user joins the server")]
        public event EventHandler<UserEventArgs> UserJoins;

        [ScheduleableEvent("A user leaves the server")]
        public event EventHandler<UserEventArgs> UserLeaves;

        [ScheduleableEvent("The first user joins the server")]
        public event EventHandler<UserEventArgs> FirstUserJoins;

        [ScheduleableEvent("The last user leaves the server")]
        public event EventHandler<UserEventArgs> LastUserLeaves;

        [ScheduleableEvent("A user sends a chat message")]
        public event EventHandler<UserChatEventArgs> PlayerChats;



        //This should only be async very very very sparingly. We're using the same synchronisation context as AMPs internal updates so blocking here is heavily undesirable.
        public async Task<ActionResult> PerformUpdateStage(GenericModuleConfig.UpdateSourceInfo Stage)
        {
            // Templating is applied to a copy, so the stored stage keeps its placeholders for
            // later runs.
            var Source = Stage.Clone();

            Source.UpdateSourceData = module.Settings.App.GetTemplatedValue(Source.UpdateSourceData, module.platform.OS);
            Source.UpdateSourceArgs = module.Settings.App.GetTemplatedValue(Source.UpdateSourceArgs, module.platform.OS);
            Source.UpdateSourceVersion = module.Settings.App.GetTemplatedValue(Source.UpdateSourceVersion, module.platform.OS);
            Source.UpdateSourceTarget = module.Settings.App.GetTemplatedValue(Source.UpdateSourceTarget, module.platform.OS);
            
            if (module.Backing == null)
            {
                return ActionResult.FailureReason("DEVELOPER ATTENTION: Backing store is missing.");
            }

            // A conditional stage runs only when the Backing value equals the condition value
            // exactly, as an ordinal string comparison. Example: a condition value of true is
            // skipped when the stored value is True. A skipped stage reports success.
            if (!string.IsNullOrWhiteSpace(Source.UpdateSourceConditionSetting))
            {
                if (!module.Backing.ContainsKey(Source.UpdateSourceConditionSetting) ||
                    (module.Backing[Source.UpdateSourceConditionSetting] != Source.UpdateSourceConditionValue))
                {
                    module.log.Debug($"Skipping update stage {Source.UpdateStageName} because condition {Source.UpdateSourceConditionSetting} is not met.");

                    return ActionResult.Success;
                }
            }

            module.log.Debug("Running update/pre-start stage {0}", Source.ToString());

            switch (Source.UpdateSource)
            {
                case GenericModuleConfig.UpdateSteps.None:
                    return ActionResult.Success;
                case GenericModuleConfig.UpdateSteps.FetchURL:
                    return await DownloadAndUnpack(Source);
                case GenericModuleConfig.UpdateSteps.CopyFilePath:

                    // CopyFilePath copies Args to Data when overwriting or when Data is missing,
                    // and can then extract Data.
                    if (Source.OverwriteExistingFiles || !File.Exists(Source.UpdateSourceData))
                    {
                        if (!File.Exists((Source.UpdateSourceArgs)))
                        {
                            return ActionResult.FailureReason($"${Source.UpdateSourceArgs} does not exist.");
                        }

                        File.Copy(Source.UpdateSourceArgs, Source.UpdateSourceData, true);
                    }

                    if (Source.UnzipUpdateSource)
                    {
                        return await ExtractArchive(Source, Source.UpdateSourceData);
                    }

                    return ActionResult.Success;
                case GenericModuleConfig.UpdateSteps.MoveFile:

                    // MoveFile moves Args to Data, deleting an existing Data first when
                    // overwriting. It does nothing when Data exists and overwrite is off.
                    if (Source.OverwriteExistingFiles || !File.Exists(Source.UpdateSourceData))
                    {
                        if (File.Exists(Source.UpdateSourceData))
                        {
                            File.Delete(Source.UpdateSourceData);
                        }

                        File.Move(Source.UpdateSourceArgs, Source.UpdateSourceData);
                    }

                    return ActionResult.Success;
                case GenericModuleConfig.UpdateSteps.SteamCMD:
                    if (module.Steam == null)
                    {
                        module.log.Error("Steam helper is not available, cannot perform update.");

                        return ActionResult.FailureReason("Steam helper not available");
                    }

                    // Data is the app id, and Args is an optional client app id that defaults to
                    // the same value. Extra is an optional mod name, Target is the install
                    // directory, and Version is the beta tag. A non-numeric id fails without a
                    // reason.
                    State = ApplicationState.Installing;


                    if (!int.TryParse(Source.UpdateSourceData, out var applicationId))
                    {
                        return ActionResult.Failure;
                    }

                    var clientAppID = applicationId;

                    if (!string.IsNullOrWhiteSpace(Source.UpdateSourceArgs))
                    {
                        if (!int.TryParse(Source.UpdateSourceArgs, out clientAppID))
                        {
                            return ActionResult.Failure;
                        }
                    }

                    var modName = string.IsNullOrWhiteSpace(Source.UpdateSourceExtra) ? null : Source.UpdateSourceExtra;

                    module.Steam.SteamWorkshopInstallDir = module.Settings.App.GetTemplatedValue(module.Settings.App.SteamWorkshopDownloadLocation, module.platform.OS);
                    module.Steam.InstallDir = Source.UpdateSourceTarget;

                    module.Steam.ForceWindowsDownload = Source.ForceDownloadPlatform == SupportedOS.Windows;

                    module.Steam.CurrentApp = new Steamcmdhelper.AppInfo
                    {
                        AnonymousLogin = module.Settings.App.SteamUpdateAnonymousLogin,
                        ID = applicationId,
                        Srcds = false,
                        SteamCMD = true,
                        ClientAppID = clientAppID,
                        ModName = modName,
                        Server = module.Settings.App.DisplayName,
                        Args = string.Empty,
                        ForceLogin = module.Settings.App.SteamForceLoginPrompt,
                        BetaTag = module.Settings.App.GetTemplatedValue(Source.UpdateSourceVersion, module.platform.OS)
                    };

                    // The task is awaited here and then returned, so callers see its final status.
                    RunningTask task = module.Steam.UpdateAndInstallApplication(
                        module.Settings.App.DisplayName, 
                        module.Settings.App.GetTemplatedValue(Source.UpdateSourceVersion, module.platform.OS));

                    await task.WaitForCompletionAsync();

                    return task;
                case GenericModuleConfig.UpdateSteps.Executable:
                    // Runs synchronously inside this async method unless the stage is set to run
                    // in the background.
                    return RunUpdateExecutable(Source);
                case GenericModuleConfig.UpdateSteps.GithubRelease:
                    return await DownloadGithubRelease(Source);
                case GenericModuleConfig.UpdateSteps.FetchURLfromJQ:
                    return await DownloadFromJQ(Source);
                case GenericModuleConfig.UpdateSteps.SetExecutableFlag:
                    {
                        if (OperatingSystem.IsLinux())
                        {
                            // Runs from RootDir, so a relative Args path is taken from there.
                            int exitCode = await Utilities.RunUtilityAsync(Utilities.UnixUtils.chmod, $"+x \"{Source.UpdateSourceArgs}\"", module.Settings.App.RootDir);

                            return exitCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"chmod returned code {exitCode}");
                        }

                        return ActionResult.FailureReason("Not supported on this platform.");
                    }
                case GenericModuleConfig.UpdateSteps.CreateFile:

                    // CreateFile writes Data as the contents of the file at Args. It skips an
                    // existing file unless overwrite is on.
                    if (Source.OverwriteExistingFiles || !File.Exists(Source.UpdateSourceArgs))
                    {
                        await File.WriteAllTextAsync(Source.UpdateSourceArgs, Source.UpdateSourceData);
                    }

                    return ActionResult.Success;
                case GenericModuleConfig.UpdateSteps.CreateDirectory:
                    Directory.CreateDirectory(Source.UpdateSourceArgs);

                    return ActionResult.Success;
                case GenericModuleConfig.UpdateSteps.CreateSymlink:
                    if (OperatingSystem.IsLinux())
                    {
                        // Skipped when Data already exists as a directory under RootDir. Otherwise
                        // ln -s links Data to Args, run from RootDir.
                        if (Directory.Exists(Path.Combine(module.Settings.App.RootDir, Source.UpdateSourceData)))
                        {
                            return ActionResult.Success;
                        }

                        int exitCode = await Utilities.RunUtilityAsync(Utilities.UnixUtils.ln, $"-s \"{Source.UpdateSourceArgs}\" \"{Source.UpdateSourceData}\"", module.Settings.App.RootDir);

                        return exitCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"ln returned code {exitCode}");
                    }

                    return ActionResult.FailureReason("Not supported on this platform.");
                case GenericModuleConfig.UpdateSteps.GitRepo:
                    var gitTask = ClonePullGitRepo(Source);
                    await gitTask.WaitForCompletionAsync();
                    return gitTask;
                case GenericModuleConfig.UpdateSteps.StartApplication:

                    // Without this, CheckApplicationInstalled would report an unfinished first
                    // update and DoAppStartup would call Update again, because
                    // HasSuccessfullyUpdatedAtLeastOnce is only set after all stages finish.
                    IgnoreUpdateStageInstallCheck = true;
                    //Don't use the full Start method, as it chekcs for update history.
                    return DoAppStartup(true);
                case GenericModuleConfig.UpdateSteps.WaitForStartupComplete:

                    if (module.Settings.App.ApplicationReadyMode == GenericModuleConfig.ReadyIndicator.NoIndicator)
                    {
                        //No application ready state, just continue after a few seconds.
                        await Task.Delay(5000);
                    }
                    else
                    {
                        // This waits for the RestartPending state that DoAppStartup(true) sets, or
                        // Ready when the ready indicator has already replaced it. In NoIndicator
                        // mode there is no such signal, so a fixed 5 second pause is used instead.
                        await WaitForStateAsync(ApplicationState.RestartPending, ApplicationState.Ready);
                    }

                    return ActionResult.Success;
                case GenericModuleConfig.UpdateSteps.ExtractArchive:
                    return await ExtractArchive(Source, Source.UpdateSourceData);
                case GenericModuleConfig.UpdateSteps.ShutdownApplication:

                    // Waits until the stop ends as Stopped or Failed.
                    Stop();
                    await WaitForStateAsync(ApplicationState.Stopped, ApplicationState.Failed);

                    return ActionResult.Success;
                case GenericModuleConfig.UpdateSteps.DelegateToPlugin:
                    if (UpdateProvider != null)
                    {
                        // The registered plugin provider receives the backing store and settings
                        // and does the update itself.
                        return UpdateProvider.Update(module.Backing, module.Settings);
                    }

                    return ActionResult.FailureReason(
                        "No update provider (IUpdateProvider) was registered by any plugin, but DelegateToPlugin it was selected as an update stage.");
                case GenericModuleConfig.UpdateSteps.Pause:

                    // Args is a number of seconds. Non-numeric text means no pause.
                    if (int.TryParse(Source.UpdateSourceArgs, out var timeout))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(timeout));
                    }

                    return ActionResult.Success;
                case GenericModuleConfig.UpdateSteps.RunConsoleCommand:
                    // Goes through WriteLine, which does nothing unless the app is running.
                    WriteLine(Source.UpdateSourceArgs);

                    return ActionResult.Success;
                case GenericModuleConfig.UpdateSteps.Bash:
                    {
                        if (OperatingSystem.IsLinux())
                        {
                            // Args becomes the double-quoted script of bash -c, run from RootDir.
                            // A nonzero exit fails the stage.
                            int exitCode = await Utilities.RunUtilityAsync(Utilities.UnixUtils.bash, $"-c \"{Source.UpdateSourceArgs}\"", module.Settings.App.RootDir);

                            return exitCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"bash returned code {exitCode}");
                        }

                        return ActionResult.FailureReason("Not supported on this platform.");
                    }
                case GenericModuleConfig.UpdateSteps.PowerShell:
                    {
                        if (OperatingSystem.IsWindows())
                        {
                            int exitCode = await Utilities.RunUtilityAsync("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -Command \"{Source.UpdateSourceArgs}\"", module.Settings.App.RootDir);

                            return exitCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"powershell returned code {exitCode}");
                        }

                        return ActionResult.FailureReason("Not supported on this platform.");
                    }
                case GenericModuleConfig.UpdateSteps.CMD:
                    {
                        if (OperatingSystem.IsWindows())
                        {
                            int exitCode = await Utilities.RunUtilityAsync("cmd.exe", $"/C \"{Source.UpdateSourceArgs}\"", module.Settings.App.RootDir);

                            return exitCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"cmd returned code {exitCode}");
                        }

                        return ActionResult.FailureReason("Not supported on this platform.");
                    }
                case GenericModuleConfig.UpdateSteps.Wine32:
                    {
                        if (OperatingSystem.IsLinux())
                        {
                            // The prefix path is RootDir joined to .wine by plain concatenation,
                            // so RootDir needs a trailing separator for the prefix to sit inside
                            // it.
                            int exitCode = await Utilities.RunUtilityAsync(Utilities.UnixUtils.bash, "-c 'WINEPREFIX=\"" + module.Settings.App.RootDir + ".wine\" WINEARCH=win32 " + "WINEDEBUG=-all /usr/bin/wineboot --init --update'", module.Settings.App.RootDir);

                            return exitCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"wine returned code {exitCode}");
                        }

                        return ActionResult.FailureReason("Not supported on this platform.");
                    }
                case GenericModuleConfig.UpdateSteps.Wine64:
                    {
                        if (OperatingSystem.IsLinux())
                        {
                            int exitCode = await Utilities.RunUtilityAsync(Utilities.UnixUtils.bash, "-c 'WINEPREFIX=\"" + module.Settings.App.RootDir + ".wine\" WINEARCH=win64 " + "WINEDEBUG=-all /usr/bin/wineboot --init --update'", module.Settings.App.RootDir);

                            return exitCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"wine returned code {exitCode}");
                        }

                        return ActionResult.FailureReason("Not supported on this platform.");
                    }
                case GenericModuleConfig.UpdateSteps.Proton:
                    {
                        if (OperatingSystem.IsLinux())
                        {
                            // Builds one bash -c chain run from RootDir. It creates the compat and
                            // sdk folders and copies the 32- and 64-bit steamclient.so into them.
                            // It then clears the old prefix, downloads and unpacks the latest
                            // build, removes the archive, and does a first run. The steps are
                            // joined with &&, so an early failure stops the chain. Tar is followed
                            // by a semicolon, so its failure does not, and the last group always
                            // exits 0.
                            string ProtonUpdate =
                                // Make compatdata folder and (re-)mount steam sdks
                                $"-c 'mkdir -p \"{module.Settings.App.RootDir}.proton/compatdata\" " +
                                $"\"{module.Settings.App.RootDir}.steam/steam\" " +
                                $"\"{module.Settings.App.RootDir}.steam/sdk32\" " +
                                $"\"{module.Settings.App.RootDir}.steam/sdk64\" && " +

                                $"\\cp -f \"{module.Settings.App.RootDir}linux32/steamclient.so\" " +
                                $"\"{module.Settings.App.RootDir}.steam/sdk32/\" && " +

                                $"\\cp -f \"{module.Settings.App.RootDir}linux64/steamclient.so\" " +
                                $"\"{module.Settings.App.RootDir}.steam/sdk64/\" && " +

                                // Remove proton prefix so we start from a clean slate
                                // redirect output to stop the command from popping a modal on the client
                                $"rm -rf \"{module.Settings.App.RootDir}.proton/compatdata/\"* >/dev/null 2>&1 && " +

                                // Download latest proton build
                                $"wget -q \"$(wget -qO- https://api.github.com/repos/GloriousEggroll/proton-ge-custom/releases/latest | grep browser_download_url | cut -d\\\" -f4 | grep .tar.gz)\" && " +

                                // Extract the proton directory
                                $"tar -xzf GE-Proton*.tar.gz -C \"{module.Settings.App.RootDir}.proton\" --strip-components=1 ; " +

                                // Remove the proton tarball
                                $"rm GE-Proton*.* && " +

                                // Do an initial run of proton to generate the prefix folders, redirect output to stop the command from popping a modal on the client
                                $"{{ STEAM_COMPAT_DATA_PATH=\"{module.Settings.App.RootDir}.proton/compatdata\" " +
                                $"STEAM_COMPAT_CLIENT_INSTALL_PATH=\"{module.Settings.App.RootDir}.steam/steam\" {module.Settings.App.RootDir}.proton/proton PROTON_LOG=1 >/dev/null 2>&1; exit 0; }}'";

                            int exitCode = await Utilities.RunUtilityAsync(Utilities.UnixUtils.bash, ProtonUpdate, module.Settings.App.RootDir);

                            return exitCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"proton returned code {exitCode}");
                        }

                        return ActionResult.FailureReason("Not supported on this platform.");
                    }
            }

            // Reached for step types not listed above, which count as success.
            return ActionResult.Success;
        }

        /// <summary>
        /// Requires Target and Data and a git executable on PATH. The repository folder is
        /// BaseDirectory joined with Target. If that folder has a .git directory, it runs git pull
        /// there. Otherwise it clones Data into Target from the folder's parent directory. Git
        /// output is shown in the console under Git.
        /// </summary>
        private RunningTask ClonePullGitRepo(GenericModuleConfig.UpdateSourceInfo source)
        {
            if (string.IsNullOrWhiteSpace(source.UpdateSourceTarget) || string.IsNullOrWhiteSpace(source.UpdateSourceData))
            {
                return RunningTask.FailureReason("Target and Data must be set for GitRepo update steps.");
            }

            // Null means the executable was not found on PATH.
            string? gitPath = OperatingSystem.IsWindows() ? Utilities.GetEnvPathContaining("git.exe") : Utilities.GetEnvPathContaining("git");

            if (gitPath == null)
            {
                
                return RunningTask.FailureReason(
                    "'git' is not installed, but it is required by the current update stage.",
                    "https://discourse.caldanix.com/t/amp-dependencies-git/1803?utm_source=ampmodal&utm_content=generic",
                    "Support Article: AMP Depdencencies - Git"
                );
            }

            string repoDir = Path.Combine(module.Settings.App.BaseDirectory, source.UpdateSourceTarget);
            string repoDirParent = new DirectoryInfo(repoDir).Parent.FullName;

            // Check if .git directory exists to see if we should pull or clone.
            if (Directory.Exists(Path.Combine(repoDir, ".git")))
            {
                return module.taskManager.CreateTask("Updating " + module.Settings.App.DisplayName)
                    .Run(t =>
                    {
                        module.log.Debug("Updating {0}", module.Settings.App.DisplayName);
                        var output = Utilities.RunUtility(gitPath, $"pull", repoDir, null, false, (s) => InjectOutput("Git", s));

                        if (output != 0)
                        {
                            module.log.Error("Failed to update {0}", module.Settings.App.DisplayName);
                            t.End(TaskState.Failed, $"git pull returned code {output}");
                        }

                        t.End(TaskState.Finished);
                    });
            }
            else
            {
                return module.taskManager.CreateTask("Cloning " + module.Settings.App.DisplayName)
                    .Run(t =>
                    {
                        module.log.Debug("Cloning {0}", module.Settings.App.DisplayName);
                        var output = Utilities.RunUtility(gitPath, $"clone \"{source.UpdateSourceData}\" \"{source.UpdateSourceTarget}\"", repoDirParent, null, false, (s) => InjectOutput("Git", s));

                        if (output != 0)
                        {
                            module.log.Error("Failed to clone {0}", module.Settings.App.DisplayName);
                            t.End(TaskState.Failed, $"git clone returned code {output}");
                        }

                        t.End(TaskState.Finished);
                    });
            }
        }

        /// <summary>
        /// Fetches the JSON at Data, evaluates the JSONPath in Args with Json.NET's SelectTokens,
        /// and downloads the last matching value through a FetchURL stage with the same unzip,
        /// overwrite, target and delete options. Example: a path matching three build URLs
        /// downloads the third. A root that is not a JSON object fails, because JObject.Parse only
        /// accepts objects.
        /// </summary>
        private async Task<ActionResult> DownloadFromJQ(GenericModuleConfig.UpdateSourceInfo Source)
        {
            string responseBody = await GithubClient.GetStringAsync(Source.UpdateSourceData);

            // An empty or whitespace-only body fails before parsing.
            if (responseBody.Trim().Length == 0)
            {
                return ActionResult.FailureReason($"Got an empty response from {Source.UpdateSourceData}");
            }

            if (!TryParseJson(responseBody, out JObject parsed))
            {
                return ActionResult.FailureReason($"Failed to parse JSON data from {Source.UpdateSourceData}");
            }

            var DownloadURL = parsed.SelectTokens(Source.UpdateSourceArgs).Select(t => t.Value<string>()).LastOrDefault();

            if (string.IsNullOrWhiteSpace(DownloadURL))
            {
                return ActionResult.FailureReason("Unable to determine an update URI with the supplied JPath. No result was found in the source data.");
            }

            GenericModuleConfig.UpdateSourceInfo updateTask = new GenericModuleConfig.UpdateSourceInfo
            {
                UpdateSource = GenericModuleConfig.UpdateSteps.FetchURL,
                UnzipUpdateSource = Source.UnzipUpdateSource,
                OverwriteExistingFiles = Source.OverwriteExistingFiles,
                UpdateSourceData = DownloadURL,
                UpdateSourceTarget = Source.UpdateSourceTarget,
                DeleteAfterExtract = Source.DeleteAfterExtract
            };

            // The new stage goes back through PerformUpdateStage, so its URL is templated again
            // there.
            return await PerformUpdateStage(updateTask);

            static bool TryParseJson(string json, out JObject result)
            {
                try
                {
                    result = JObject.Parse(json);
                    return true;
                }
                catch
                {
                    result = null;

                    return false;
                }
            }
        }

        /// <summary>
        /// Args names the repository, Data is an optional asset file name and Version is an
        /// optional tag. The resolved download URL is then fetched through a FetchURL stage with
        /// the same options.
        /// </summary>
        private async Task<ActionResult> DownloadGithubRelease(GenericModuleConfig.UpdateSourceInfo Source)
        {
            var uri = await GetLatestGithubReleaseUrl(Source.UpdateSourceArgs, Source.UpdateSourceData, Source.UpdateSourceVersion);

            if (uri == null)
            {
                return ActionResult.FailureReason($"Could not determine Github Release URL for {Source}");
            }

            GenericModuleConfig.UpdateSourceInfo updateTask = new()
            {
                UpdateSource = GenericModuleConfig.UpdateSteps.FetchURL,
                UnzipUpdateSource = Source.UnzipUpdateSource,
                OverwriteExistingFiles = Source.OverwriteExistingFiles,
                UpdateSourceData = uri,
                UpdateSourceTarget = Source.UpdateSourceTarget,
                DeleteAfterExtract = Source.DeleteAfterExtract
            };

            return await PerformUpdateStage(updateTask);
        }

        /// <summary>
        /// Builds a release asset download URL. With both a file name and a version it is composed
        /// directly from repo, tag and file. Otherwise the API is asked for the latest release or
        /// the given tag. The URL is then built from the returned tag and the file name, or is the
        /// first asset's URL when no file name is given. Returns null when the response has no
        /// assets.
        /// </summary>
        private async Task<string> GetLatestGithubReleaseUrl(string repo, string filename, string version = null)
        {
            // If we have a filename & version, we don't even need to hit the API to get the URL.
            if (!string.IsNullOrWhiteSpace(filename) && !string.IsNullOrWhiteSpace(version))
            {
                return $"https://github.com/{repo}/releases/download/{version}/{filename}";
            }

            // Base the URL depending on if we need the latest version, or a specific one.
            if (string.IsNullOrWhiteSpace(version))
            {
                version = "latest";
            }

            var repoUri = "https://api.github.com/repos/" + repo + "/releases/" + version;
            module.log.Debug("Fetching repo metadata from {0}...", repoUri);

            // GetStringAsync throws on a non-success status. The exception propagates to the
            // update or pre-start loop.
            GithubRelease release = JsonConvert.DeserializeObject<GithubRelease>(await GithubClient.GetStringAsync(repoUri));

            if (release?.Assets == null)
            {
                return null;
            }

            return string.IsNullOrEmpty(filename) ? release.Assets.FirstOrDefault()?.BrowserDownloadURL : $"https://github.com/{repo}/releases/download/{release.TagName}/{filename}";
        }

        [ScheduleableTask("Update the application")]
        public RunningTask Update()
        {
            if (module.DynamicSettingSpecs == null)
            {
                return RunningTask.FailureReason("Malformed Data: Settings Manifest is invalid.");
            }

            if (module.Settings.App.UpdateSources == null)
            {
                return RunningTask.FailureReason("Malformed Data: App update sources is invalid.");
            }

            var reqSchema = module.DynamicSettingSpecs.Where(d => d.Required).Where(d => string.IsNullOrWhiteSpace(module.Settings.App.AppSettings.ValueOrDefault(d.FieldName)?.ToString()));

            if (reqSchema.Any())
            {
                return RunningTask.FailureReason($"The following settings have no value, but are required for this application: {string.Join(",", reqSchema.Select(m => m.DisplayName))}. Please fill in these settings before starting the server.", module.Settings.Meta.ExtraSetupStepsURI);
            }

            // With fewer than two non-fast stages the task shows no percentage and child tasks are
            // not attached to it.
            bool isFastUpdate = module.Settings.App.UpdateSources.Count(s => !s.IsFastStage) < 2; //The default fresh install will always have one non-fast stage.

            RunningTask MultiUpdateTask = module.taskManager.CreateTask("Running Update Tasks", Indeterminate: isFastUpdate);
            MultiUpdateTask.FastDismiss = true;

            Task.Run(async () =>
            {
                // A second Update call creates its own task but waits here until the current run
                // releases the semaphore.
                await UpdateBusySemaphore.WaitAsync();

                State = ApplicationState.Updating;

                var steps = 0;

                bool failedUpdate = false;
                string failureReason = null;

                foreach (var stage in module.Settings.App.UpdateSources)
                {
                    await Task.Delay(500); // Just give everything a little bit of time to breathe.

                    steps++;

                    // Example: with four stages, the third sets progress to 3 / 4 × 100 = 75
                    // percent.
                    var progress = ((float)steps / module.Settings.App.UpdateSources.Count) * 100;

                    MultiUpdateTask.Speed = $"Update step {steps}/{module.Settings.App.UpdateSources.Count} - {stage.UpdateStageName}";
                    MultiUpdateTask.ProgressPercent = (int)progress;

                    try
                    {
                        ActionResult updateTask = await PerformUpdateStage(stage);

                        module.log.Debug("Update stage {0} completed with status {1}.", stage.UpdateStageName, updateTask.Status);

                        if (updateTask is RunningTask rt)
                        {
                            if (!isFastUpdate)
                            {
                                // Attaches the stage's own task under this one, so the UI nests
                                // it.
                                rt.ParentTaskId = MultiUpdateTask.Id;
                            }

                            await rt.WaitForCompletionAsync();

                            module.log.Debug("Running Task {0} completed with status {1}.", stage.UpdateStageName, rt.Status);

                            if (!updateTask.Status)
                            {
                                // A cancelled stage stops the whole update and leaves the app
                                // Stopped, not Failed. SkipOnFailure does not apply.
                                State = rt.State == TaskState.Cancelled ? ApplicationState.Stopped : ApplicationState.Failed;

                                if (rt.State == TaskState.Cancelled)
                                {
                                    if (UpdateBusySemaphore.CurrentCount == 0)
                                    {
                                        UpdateBusySemaphore.Release();
                                    }

                                    MultiUpdateTask.End(TaskState.Finished);
                                    module.SetCurrentApp();

                                    return;
                                }

                                if (!stage.SkipOnFailure)
                                {
                                    failureReason = updateTask.Reason;
                                    State = ApplicationState.Failed;
                                    failedUpdate = true;

                                    break;
                                }
                            }

                            continue;
                        }

                        if (!updateTask.Status && !stage.SkipOnFailure)
                        {
                            failureReason = updateTask.Reason;
                            State = ApplicationState.Failed;
                            failedUpdate = true;

                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        module.log.Error("Error performing update stage {0}", stage.UpdateStageName);
                        module.log.WriteException(ex);

                        // An exception fails the run even when the stage has SkipOnFailure set.
                        failureReason = @$"Error performing update stage {stage.UpdateStageName}: {ex.Message}";

                        failedUpdate = true;
                        break;
                    }
                }

                // Runs after both a finished and a failed pass. The cancellation path above calls
                // it itself.
                module.SetCurrentApp();

                if (failedUpdate)
                {
                    MultiUpdateTask.End(TaskState.Failed, failureReason);
                    State = ApplicationState.Failed;

                    if (UpdateBusySemaphore.CurrentCount == 0)
                    {
                        UpdateBusySemaphore.Release();
                    }

                    return;
                }

                try
                {
                    if (!module.Settings.App.HasSuccessfullyUpdatedAtLeastOnce)
                    {
                        MultiUpdateTask.Description = "Setting up backup exclusions...";
                        MultiUpdateTask.IsIndeterminate = true;
                        MultiUpdateTask.PushUpdates();

                        // Only runs on the first successful update, before the flag below is set.
                        SetupSmartBackupExclusions(new DirectoryInfo(module.Settings.App.BaseDirectory));
                    }

                    module.Settings.App.HasSuccessfullyUpdatedAtLeastOnce = true;

                    MultiUpdateTask.End(TaskState.Finished);

                    State = ApplicationState.Stopped;

                    // Writes the metaconfig files now that the update is complete.
                    module.WriteMetaconfigs();

                    //Prune out one-shots
                    module.Settings.App.UpdateSources.RemoveAll(stage => stage.OneShot);

                    // The flag is cleared before Start, because Start can itself call Update and
                    // set it again for that update.
                    if (StartAfterUpdate)
                    {
                        StartAfterUpdate = false;
                        // Nobody waits for this start's result, so a failure is logged here.
                        if (Start().UnwrapTask() is { Status: false } started)
                        {
                            module.log.Error($"Unable to start the application after updating: {started.Reason}");
                        }
                    }
                }
                finally
                {
                    if (UpdateBusySemaphore.CurrentCount == 0)
                    {
                        UpdateBusySemaphore.Release();
                    }
                }
            });

            return MultiUpdateTask;
        }

        /// <summary>
        /// Walks the directory tree from Parent, depth first with a stack, and writes an
        /// .autoExclude file in each directory. The file lists that directory's files, except names
        /// matching a metaconfig file or an exemption wildcard, plus the default exclusions. An
        /// existing .autoExclude is rewritten too. Any exception ends the walk and leaves the files
        /// already written.
        /// </summary>
        private void SetupSmartBackupExclusions(DirectoryInfo Parent, int MaxDepth = 8)
        {
            if (!module.Settings.App.SmartExcludeSupported)
            {
                return;
            }

            Stack<DirectoryInfo> searches = new();
            // Depth is measured as the number of path segments compared with the root's count.
            var rootCount = Parent.FullName.Split(Path.DirectorySeparatorChar).Length;

            searches.Push(Parent);

            try
            {
                //Transform a list of files we know we can never exclude (ie config files updated by MetaconfigEvents) into a regex we can respply to each file.
                var toNeverExclude = (module.MetaConfigFiles.Select(m => Path.GetFileName(m.ConfigFile)).Union(module.Settings.App.SmartExcludeExemptions))
                    .Select(Wildcard.ToRegex);

                while (searches.Count != 0)
                {
                    var current = searches.Pop();

                    var currentDepth = current.FullName.Split(Path.DirectorySeparatorChar).Length;
                    var excludeFile = Path.Combine(current.FullName, ".autoExclude");

                    if (File.Exists(excludeFile))
                    {
                        //Found an existing custom exclude file - skip (but still load and re-serialise for the case of updated defaults)
                        module.log.Debug("Found backup existing exclusion file in {0}, skipping...", current.Name);
                    }

                    // Example: a root with 3 segments and MaxDepth 8 still gets a file at 11
                    // segments, but that directory's subdirectories are not pushed.
                    if (currentDepth - rootCount <= MaxDepth)
                    {
                        //Add directories to the search queue
                        current.EnumerateDirectories().ForEach(searches.Push);
                    }

                    //Exclude every file that isn't exempt, plus the default exclusions.
                    var customExcludes = current.EnumerateFiles().Where(f => !toNeverExclude.Any(e => e.IsMatch(f.Name))).Select(f => f.Name).Union(defaultExclusions);

                    File.WriteAllLines(excludeFile, customExcludes);

                    module.log.Debug("Wrote backup exclusion file in {0}", current.FullName);
                }
            }
            catch (Exception ex)
            {
                module.log.Error("Exception setting up backup exclusions.");
                module.log.WriteException(ex);
            }
        }

        /// <summary>
        /// Runs the executable at Data with Args and shows its output under the lower-cased file
        /// name. In the background, success only means the launch returned a handle. In the
        /// foreground a tracking task ends Finished regardless of the exit code, and the stage
        /// fails on any nonzero code. Exceptions end the task Failed.
        /// </summary>
        private ActionResult RunUpdateExecutable(GenericModuleConfig.UpdateSourceInfo source)
        {
            RunningTask task = null;

            try
            {
                var shortName = Path.GetFileNameWithoutExtension(source.UpdateSourceData).ToLower();

                if (source.RunInBackground)
                {
                    return (ActionResult)(Utilities.RunUtilityInBackground(source.UpdateSourceData, source.UpdateSourceArgs, OutputLine: l => InjectOutput(shortName, l)) != null);
                }

                task = module.taskManager.CreateTask("Running Update Executable");
                task.FastDismiss = true;

                var exitCode = Utilities.RunUtility(source.UpdateSourceData, source.UpdateSourceArgs, OutputLine: l => InjectOutput(shortName, l));
                task.End(TaskState.Finished);

                module.log.Debug("{0} returned {1}", source.UpdateSourceData, exitCode);

                return exitCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"{source.UpdateSourceData} failed with exit code {exitCode}");
            }
            catch (Exception ex)
            {
                module.log.Error("Error running update stage {0}", source);
                module.log.WriteException(ex);

                task?.End(TaskState.Failed, ex.Message);

                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Downloads Data under RootDir, into Target when one is given. The file is saved as Args,
        /// or under the last segment of the URL when Args is blank. An existing file is kept when
        /// neither unzip nor overwrite is set. With unzip on, extraction follows and its result
        /// decides the stage.
        /// </summary>
        private async Task<ActionResult> DownloadAndUnpack(GenericModuleConfig.UpdateSourceInfo info)
        {
            if (module.Settings.App.RootDir == null)
            {
                return ActionResult.FailureReason("Application RootDir cannot be null.");
            }

            if (info.UpdateSourceData == null)
            {
                return ActionResult.FailureReason("UpdateSourceData cannot be null.");
            }

            var saveAs = string.IsNullOrWhiteSpace(info.UpdateSourceArgs) ? Path.GetFileName(info.UpdateSourceData) : info.UpdateSourceArgs;

            var savetarget = string.IsNullOrWhiteSpace(info.UpdateSourceTarget) ? Path.Combine(module.Settings.App.RootDir, saveAs) : Path.Combine(module.Settings.App.RootDir, info.UpdateSourceTarget, saveAs);

            if (!info.UnzipUpdateSource && !info.OverwriteExistingFiles && File.Exists(savetarget))
            {
                module.log.Info("Skipping download - target already exists ({0})", savetarget);
                return ActionResult.Success;
            }

            var task = module.taskManager.CreateTask("Downloading " + module.Settings.App.DisplayName);

            // Creates the folder the file will be saved in before downloading.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(savetarget)));
            var downloadResult = await Utilities.DownloadFileWithProgressAsync(info.UpdateSourceData, savetarget, task, false, "CaldaNix/AMP_DLM");

            // When extraction succeeds, the stage counts as a success whatever the download
            // reported. A failed extraction fails the stage.
            if (info.UnzipUpdateSource)
            {
                //This is a simple action, no need to track within a specific child task.
                ActionResult extract = await ExtractArchive(info, savetarget);

                if (!extract.Status)
                {
                    task.End(TaskState.Failed, extract.Reason);

                    return extract;
                }
                else
                {
                    task.End(TaskState.Finished);

                    return ActionResult.Success;
                }
            }

            task.End(downloadResult ? TaskState.Finished : TaskState.Failed);

            return downloadResult ? ActionResult.Success : ActionResult.Failure;
        }

        /// <summary>
        /// Extracts an archive into RootDir joined with Target, or into BaseDirectory when Target
        /// is blank, choosing the tool by file extension. Zip uses the built-in extractor and
        /// honours the overwrite setting. Tar-family files use tar and 7z files use 7-Zip, each run
        /// from the destination. The archive is deleted only after a successful extraction when
        /// DeleteAfterExtract is set.
        /// </summary>
        private async Task<ActionResult> ExtractArchive(GenericModuleConfig.UpdateSourceInfo info, string archiveFilename)
        {
            const string sevenZipIdentifier = "7z.exe";

            string destination = Path.GetFullPath(string.IsNullOrWhiteSpace(info.UpdateSourceTarget) ? module.Settings.App.BaseDirectory : Path.Combine(module.Settings.App.RootDir, info.UpdateSourceTarget));
            // tar and 7z extract into their working directory, which must exist first.
            Directory.CreateDirectory(destination);

            // Only the last extension counts, so server.tar.gz is handled as .gz.
            var archiveExtension = Path.GetExtension(archiveFilename).ToLower();

            // CopyFilePath and ExtractArchive stages pass their Data path as given, so a relative one
            // is resolved against the current directory, like their other paths.
            archiveFilename = Path.GetFullPath(archiveFilename);

            module.log.Info("Extracting {0} to {1}...", archiveFilename, destination);

            switch (archiveExtension)
            {
                case ".zip":
                    try
                    {
                        await Utilities.ExtractZipArchiveAsync(archiveFilename, destination, overwriteExisting: info.OverwriteExistingFiles, throwOnError: true);
                    }
                    catch (Exception ex)
                    {
                        module.log.WriteException(ex);

                        return ActionResult.FailureReason(ex.Message);
                    }
                    break;
                case ".tar":
                case ".bz2":
                case ".tgz":
                case ".gz":

                    {
                        var tar = Environment.OSVersion.Platform is PlatformID.Win32NT ? "tar.exe" : "tar";

                        string? tarPath = Utilities.GetEnvPathContaining(tar);

                        if (tarPath == null)
                        {
                            return ActionResult.FailureReason($"'{tar}' is not installed.");
                        }

                        //Bz2 and plain tar require different flags.
                        string args = archiveExtension is ".bz2" or ".tar" ? "xvf" : "zxf";

                        var tarRes = Utilities.RunUtility(tarPath, $"{args} \"{archiveFilename}\"", Path.GetFullPath(destination));

                        if (tarRes != 0)
                        {
                            return ActionResult.FailureReason($"tar returned exit code {tarRes} while attempting to extract archive.");
                        }
                    }

                    break;
                case ".7z":

                    {

                        var seven = Environment.OSVersion.Platform is PlatformID.Win32NT ? sevenZipIdentifier : "7z";

                        string? sevenZipPath = Utilities.GetEnvPathContaining(seven);

                        if (Environment.OSVersion.Platform is PlatformID.Win32NT && sevenZipPath == null)
                        {
                            // On Windows the fallbacks are 7zr.exe on PATH, then the 64-bit
                            // Program Files folder, then the 32-bit one.
                            var poss = Utilities.GetEnvPathContaining("7zr.exe") ?? Environment.ExpandEnvironmentVariables("%programfiles%\\7-Zip\\7z.exe");

                            if (File.Exists(poss))
                            {
                                sevenZipPath = poss;
                            }
                            else
                            {
                                poss = Environment.ExpandEnvironmentVariables("%programfiles(x86)%\\7-Zip\\7z.exe");
                                if (File.Exists(poss))
                                {
                                    sevenZipPath = poss;
                                }
                            }
                        }

                        if (sevenZipPath == null)
                        {
                            return ActionResult.FailureReason($"'{seven}' is not installed.");
                        }

                        // x keeps folder paths, -aoa overwrites all existing files whatever the
                        // overwrite setting, and -o sets the output folder.
                        var archiveargs = "x -aoa -o\"" + destination + "\"";

                        var tarRes = Utilities.RunUtility(sevenZipPath, archiveargs + " \"" + archiveFilename + "\"", Path.GetFullPath(destination));

                        if (tarRes != 0)
                        {
                            return ActionResult.FailureReason($"7z returned exit code {tarRes} while attempting to extract archive.");
                        }

                        break;
                    }
                default:
                    return ActionResult.FailureReason("The downloaded file is not a supported archive on this platform.");
            }

            if (info.DeleteAfterExtract)
            {
                File.Delete(archiveFilename);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Each call counts one idle unit while the app is Ready with no users and the sleep
        /// listener available. Example: with SleepDelayMinutes 10, the tenth consecutive empty call
        /// resets the count and sleeps. Any user, or any other state, resets the count. It then
        /// sends the heartbeat command while Ready.
        /// </summary>
        public void Tick(object sender, EventArgs e)
        {
            bool canSleep = module.Settings.Limits.SleepMode && module.Settings.App.SupportsUniversalSleep;

            if (State == ApplicationState.Ready && canSleep)
            {
                if (Users.Count == 0 && SleepServer.IsAvailable)
                {
                    SleepEmptyMinutes++;

                    if (SleepEmptyMinutes >= module.Settings.Limits.SleepDelayMinutes)
                    {
                        SleepEmptyMinutes = 0;
                        Sleep();
                        return;
                    }
                }
                else
                {
                    SleepEmptyMinutes = 0;
                }
            }
            else
            {
                SleepEmptyMinutes = 0;
            }

            if (module.Settings.App.RCONHeartbeatMinutes > 0 && State == ApplicationState.Ready && module.Settings.App.HasWriteableConsole)
            {
                // If it's less than a minute, run multiple times per tick
                if (module.Settings.App.RCONHeartbeatMinutes < 1)
                {
                    // This should never run forever, because we'll lose the entirety of the process if we re-initialize in a minute
                    Task.Run(async () =>
                    {
                        // Example: 0.25 minutes gives 15 seconds, so the loop sends at 0, 15, 30
                        // and 45 seconds, four times per call.
                        int HeartbeatSeconds = (int)Math.Floor(60 * module.Settings.App.RCONHeartbeatMinutes);

                        for (int elapsed = 0; elapsed < 60; elapsed += HeartbeatSeconds)
                        {
                            WriteLine(module.Settings.App.RCONHeartbeatCommand);
                            await Task.Delay(HeartbeatSeconds * 1000);
                        }
                    });
                }
                else
                {
                    // If RCONHeartbeatMinutes = 5, this will execute at 0, 5, 10, 15, etc past the hour
                    if ((DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60) % module.Settings.App.RCONHeartbeatMinutes == 0)
                    {
                        WriteLine(module.Settings.App.RCONHeartbeatCommand);
                    }
                }
            }
        }

        /// <summary>
        /// Updates are offered only when at least one update stage is configured.
        /// </summary>
        public override bool CanUpdateApplication => module.Settings.App.UpdateSources.Count != 0;

        public string BaseDirectory
        {
            // Falls back to RootDir when no base directory is set.
            get => string.IsNullOrWhiteSpace(module.Settings.App.BaseDirectory) ? module.Settings.App.RootDir : module.Settings.App.BaseDirectory;
            set => module.Settings.App.BaseDirectory = value;
        }

        /// <summary>
        /// Set from outside this class. It is used by the DelegateToPlugin update stage.
        /// </summary>
        internal IUpdateProvider UpdateProvider { get; set; }

        /// <summary>
        /// Keyed by the group names of MetricsRegex and filled by MetricsData.
        /// </summary>
        public IDictionary<string, MetricInfo> Metrics { get; private set; } = new Dictionary<string, MetricInfo>();

        /// <summary>
        /// Parses a ps line into pid, resident memory and command, allowing leading spaces.
        /// </summary>
        [GeneratedRegex(@"^\s*(\d+) \s*(\d+) (.+?)$")]
        private static partial Regex ParsePsOutput();

        #region Nested type: InstallationStatus

        /// <summary>
        /// Flag set returned by CheckApplicationInstalled. The combined values set two bits each,
        /// for example NotInstalledWillInstall is 2 | 4 = 6, and callers test single bits with
        /// HasFlag.
        /// </summary>
        [Flags]
        private enum InstallationStatus
        {
            AlreadyInstalled = 1,
            NotInstalled = 2,
            WillInstall = 4,
            CannotInstall = 8,
            NotInstalledWillInstall = NotInstalled | WillInstall,
            NotInstalledCannotInstall = NotInstalled | CannotInstall
        }

        #endregion

        /// <summary>
        /// Disposes the monitored and launched processes, RCON, the sleep server, the startup token
        /// source, the update semaphore and the UDP logger, skipping any that are null.
        /// </summary>
        public void Dispose()
        {
            ToMonitor?.Dispose();
            ApplicationProcess?.Dispose();
            RCONClient?.Dispose();
            SleepServer?.Dispose();
            CurrentStartupCancel?.Dispose();
            UpdateBusySemaphore?.Dispose();
            UDPlog?.Dispose();
        }

        /// <summary>
        /// Pending connection: the IP may stay null until an IP line arrives, and the timestamp
        /// drives the five-minute expiry.
        /// </summary>
        private sealed class UserLookupEntry
        {
            public string IP { get; set; }
            public DateTime Timestamp { get; set; }
        }

        /// <summary>
        /// Holds the parts of a release API response that are used: the tag name and the assets'
        /// download URLs, mapped from their JSON names.
        /// </summary>
        private sealed class GithubRelease
        {
            [JsonProperty("tag_name")]
            public string TagName { get; set; }

            [JsonProperty("assets")]
            public List<GithubAsset> Assets { get; set; }
        }

        private sealed class GithubAsset
        {
            [JsonProperty("browser_download_url")]
            public string BrowserDownloadURL { get; set; }
        }
    }
}
