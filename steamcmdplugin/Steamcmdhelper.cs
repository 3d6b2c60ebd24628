/*
 * Drives SteamCMD to install and update a Steam app and its workshop items, and checks whether a
 * newer build exists. A caller picks an app from the list loaded from apps.json.
 * UpdateAndInstallApplication then creates a running task whose background work, UpdateAndInstall,
 * fetches SteamCMD if it is missing, swaps in the credentials each run needs, and calls UpdateApp
 * once for the base app and once per batch of five workshop items. UpdateApp writes a runscript,
 * starts SteamCMD and passes each output line through a table of regex handlers. These handlers
 * report progress, answer password prompts, ask for Steam Guard codes and record errors in shared
 * fields such as ExitState, missingConfigRetryDue and UpdateTask. Update checks compare the local
 * app manifest, converted to JSON, with data fetched from a web API.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace steamcmdplugin;

/// <summary>
/// Holds one SteamCMD process at a time in proc. Disposing it releases that process, the Steam
/// Guard timeout source and the update semaphore.
/// </summary>
public sealed class Steamcmdhelper : IDisposable
{
    //
    // Nested Types
    // 
    public enum SteamUpdateState
    {
        /// <summary>
        /// Values that ErrorAfterUpdate parses from SteamCMD's hexadecimal state text. A value not
        /// listed here still casts into the enum and is logged as its number.
        /// </summary>
        Success = 0,
        Reconfiguring = 3,
        Validating = 5,
        NoConnectionToContentServers = 6,
        UNKNOWN_ShouldRetry = 14,
        Preallocating = 17,
        Downloading = 97,
        Committing = 257,
        OutOfDiskSpace = 514,
        UnknownError = 518,
        ConnectionIssue = 1026,
        UnknownErrorPossiblyNetwork = 1538,
        WriteToDiskFailure = 1542
    }

    /// <summary>
    /// One entry of apps.json. LoadApps deserialises the whole file into a list of these.
    /// </summary>
    public class AppInfo
    {
        /// <summary>
        /// The JSON key is "AppID", not "ID". GetAppInfo(int) and the script's app_update line both
        /// use this value.
        /// </summary>
        [JsonProperty("AppID")]
        public int ID { get; set; }

        /// <summary>
        /// The app ID used for workshop_download_item lines and for the workshop content folder
        /// that SyncWorkshopItems links from. It can differ from ID.
        /// </summary>
        public int ClientAppID { get; set; }

        public string? BetaTag { get; set; }

        /// <summary>
        /// GetAppInfo(string) matches on this name exactly, and ToString returns it.
        /// </summary>
        public string? Server { get; set; }

        public bool SteamCMD { get; set; }

        /// <summary>
        /// When true, the base app downloads with an anonymous login, so UpdateAndInstall does not
        /// require a password for it.
        /// </summary>
        public bool AnonymousLogin { get; set; }

        public bool ForceLogin { get; set; }

        /// <summary>
        /// When true, workshop batches log in with the stored account instead of anonymously.
        /// </summary>
        public bool WorkshopLogin { get; set; }

        public string? Args { get; set; }

        /// <summary>
        /// Written into the app_set_config line, and only for app ID 90.
        /// </summary>
        public string? ModName { get; set; }

        public string? GameName { get; set; }

        public bool Srcds { get; set; }

        public Dictionary<string, string> SettingMaps { get; set; } = new();

        /// <summary>
        /// Defaults to both Windows and Linux when the JSON leaves it out.
        /// </summary>
        public SupportedOS SupportedOS { get; set; } = SupportedOS.Windows | SupportedOS.Linux;

        public string? ExecutableWin32 { get; set; }

        public string? ExecutableLinux { get; set; }

        public string? DeprecatedReason { get; set; }

        public override string ToString()
        {
            return Server;
        }
    }

    /// <summary>
    /// UpdateAndInstall raises this with (0, false, true) when it stops early, with (100, true,
    /// false) on success and with (100, false, true) on failure. ProgressUpdate raises it with the
    /// current percentage and both flags false.
    /// </summary>
    public class UpdateProgressChangedEventArgs : EventArgs
    {
        public int Progress { get; private set; }

        public bool Finished { get; private set; }

        public bool Error { get; private set; }

        public UpdateProgressChangedEventArgs(int Progress, bool Finished, bool Error)
        {
            this.Progress = Progress;
            this.Finished = Finished;
            this.Error = Error;
        }
    }

    /// <summary>
    /// Returns true when the line has been fully handled, which stops ProcessOutput from trying any
    /// more handlers.
    /// </summary>
    private delegate bool MessageHandlingDelegate(Match match);

    //
    // Fields
    //
    private const string AppsFile = "Plugins/steamcmdplugin/apps.json";

    /// <summary>
    /// Selects the download URL, the executable name and the platform-specific branches in this
    /// class.
    /// </summary>
    private readonly SupportedOS OS;

    private readonly Architecture SystemType;

    private readonly IRunningTasksManager taskmgr;

    private readonly ILogger Logger;

    private readonly IPluginMessagePusher messages;
    
    private readonly SteamCMDSettings settings;

    /// <summary>
    /// Counts retries for the current update. UpdateAndInstall resets it to 0 on a fresh run and
    /// adds 1 on a retry. UpdateApp compares it with AutomaticRetryLimit.
    /// </summary>
    private int RetryAttempts;

    // flag to retry update once after 'Missing configuration' first-run bug
    private bool missingConfigRetryDue = false;

    /// <summary>
    /// Indexed by OS in FetchSteamCMD. The Windows entry is a zip and the Linux entry is a gzip
    /// tarball, which matches the two extraction branches there.
    /// </summary>
    private readonly Dictionary<SupportedOS, string> SteamCMDDownloadURIs = new()
    {
        { SupportedOS.Windows, "https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip" },
        { SupportedOS.Linux, "https://steamcdn-a.akamaihd.net/client/installer/steamcmd_linux.tar.gz" }
    };

    /// <summary>
    /// The executable that is started from WorkingDirectory and probed by SteamCMDIsInstalled.
    /// MacOS uses the same shell script name as Linux.
    /// </summary>
    private readonly Dictionary<SupportedOS, string> SteamCMDAppPath = new()
    {
        { SupportedOS.Windows, "steamcmd.exe" },
        { SupportedOS.Linux, "steamcmd.sh" },
        { SupportedOS.MacOS, "steamcmd.sh" }
    };

    /// <summary>
    /// Starts as "anonymous". The constructor can replace it with stored credentials, and
    /// UpdateAndInstall swaps it for each run and restores it afterwards.
    /// </summary>
    public string Username { get; set; } = "anonymous";

    /// <summary>
    /// Never written into the script. PasswordPrompt sends it to SteamCMD's standard input when the
    /// login prompt appears.
    /// </summary>
    public string? Password { get; set; }

    /// <summary>
    /// The force_install_dir target. When left empty, UpdateAndInstall sets it to the app ID as
    /// text, which is the folder GetCurrentAppManifest looks in first.
    /// </summary>
    public string? InstallDir { get; set; }

    /// <summary>
    /// Where SyncWorkshopItems links downloaded workshop items. When it is empty, no linking
    /// happens.
    /// </summary>
    public string? SteamWorkshopInstallDir { get; set; }

    public string? WorkingDirectory { get; set; }

    public AppInfo? CurrentApp { get; set; }

    /// <summary>
    /// Appends " validate" to every app_update and workshop_download_item line.
    /// </summary>
    public bool Validate { get; set; }

    /// <summary>
    /// Only takes effect off Windows, where it adds the force-platform line to the script.
    /// </summary>
    public bool ForceWindowsDownload { get; set; }

    /// <summary>
    /// When true, UpdateAndInstall skips the workshop batches and does not require a login for
    /// them.
    /// </summary>
    public bool SuppressModDownloads { get; set; }

    /// <summary>
    /// The configured workshop IDs without blank entries.
    /// </summary>
    public IEnumerable<string> ModIDList => settings.SteamWorkshop.WorkshopItemIDs.Where(i => !string.IsNullOrWhiteSpace(i));

    public SettingStore PluginSettings => settings;

    /// <summary>
    /// Output lines that match this are dropped before the console event and the handlers, so they
    /// never reach the logs.
    /// </summary>
    private readonly Regex IgnoreOutput = new("steamservice\\.so");

    /// <summary>
    /// The capitalised phase name from the last progress line. A new phase resets StartUpdateTime,
    /// so the speed is measured per phase.
    /// </summary>
    private string LastUpdateTask = "";

    private DateTime StartUpdateTime = DateTime.UtcNow;

    /// <summary>
    /// Only one UpdateApp can run at a time. A second call fails at once instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim updateAppSemaphore = new(1, 1);

    /// <summary>
    /// The running SteamCMD process. Handlers write to its standard input, and Abort, the Steam
    /// Guard timeout and cancellation kill it.
    /// </summary>
    private AMPProcess? proc;

    /// <summary>
    /// Reset to Success at the start of each UpdateApp. Only ErrorAfterUpdate changes it, and
    /// UpdateApp decides on retries from it.
    /// </summary>
    private SteamUpdateState ExitState = SteamUpdateState.Success;

    /// <summary>
    /// Maps each output pattern to its handler. ProcessOutput tries them against every cleaned
    /// line.
    /// </summary>
    private readonly Dictionary<Regex, MessageHandlingDelegate> MessageHandlers;

    /// <summary>Holds list of games that SteamCMD Plugin can install. Not bootstrapped - deserialised from ./Plugins/steamcmdplugin/apps.json</summary>
    private List<AppInfo> AllApps { get; set; } = null!;

    /// <summary>
    /// Throws until LoadApps has run, because AllApps starts unset.
    /// </summary>
    public IReadOnlyList<AppInfo> AppData => AllApps.AsReadOnly();

    /// <summary>Current task that's being handled by UpdateAndInstall</summary>
    private RunningTask? UpdateTask;

    /// <summary>
    /// Drives the one-minute Steam Guard timeout. SendSteamGuardCode and CancelSteamGuard cancel it
    /// and clear it.
    /// </summary>
    private CancellationTokenSource? cancellationTokenSource;

    private static readonly DateTime Epoch = DateTime.UnixEpoch;

    //
    // Events
    //
    public event EventHandler<UpdateProgressChangedEventArgs>? UpdateProgressChange;

    /// <summary>
    /// Raised once for every output line that is not ignored, with the colour codes already
    /// stripped and before any handler runs.
    /// </summary>
    public event EventHandler<EventArgs<string>>? SteamCMDConsoleOutput;

    //
    // Constructors
    //
    internal Steamcmdhelper(
        IPlatformInfo platform,
        IAMPInstanceInfo info,
        IRunningTasksManager taskmgr,
        ILogger logger,
        IPluginMessagePusher messages,
        SteamCMDSettings settings
    )
    {
        Logger = logger;
        OS = platform.OS;
        SystemType = platform.SystemType;
        this.taskmgr = taskmgr;
        this.messages = messages;
        this.settings = settings;

        // Stored credentials are used only when the licence includes Steam game management and
        // both username and password are set. Otherwise the account stays anonymous.
        if (info.LicencedFeatures.Contains(LicenceFeatures.SteamGameManagement) &&
            !string.IsNullOrEmpty(settings.SteamUpdateSettings.SteamUsername) &&
            !string.IsNullOrEmpty(settings.SteamUpdateSettings.SteamPassword))
        {
            Logger.Info("Using pre-supplied Steam credentials for SteamCMD.");
            Username = settings.SteamUpdateSettings.SteamUsername;
            Password = settings.SteamUpdateSettings.SteamPassword;
        }

        Validate = settings.SteamUpdateSettings.SteamCMDValidateDownloads;

        // Only ProgressUpdate returns false, so a progress line can also reach the other patterns.
        // Every other handler stops the scan once its pattern matches.
        MessageHandlers = new Dictionary<Regex, MessageHandlingDelegate>
        {
            { new Regex("^ Update state \\(0x(\\d+?)\\) (downloading|validating|preallocating|committing), progress: (\\d+)\\.\\d+ \\((\\d+?) \\/ (\\d+?)\\)$"), ProgressUpdate },
            { new Regex("^Logging in user '(.+?)' to Steam Public...$"), PasswordPrompt },
            { new Regex("^Cached credentials not found.$"), PasswordPrompt },
            { new Regex("(enter the Steam Guard|code from your Steam Guard)"), SteamGuardNeeded },
            { new Regex("^Please confirm the login in the Steam Mobile app on your phone.$"), SteamGuardMobileNeeded },
            { new Regex("No subscription"), NoSubError },
            { new Regex("No subscription error!"), NoSubError },
            { new Regex("login <username> \\[<password>\\] \\[<Steam guard code>\\]"), InvalidAuth },
            { new Regex("^Two-factor code:FAILED"), Bad2FA },
            { new Regex("^Error! App '(?<AppID>\\d+)' state is (?<UpdateState>[0-9A-Fx]+) after update job\\.$"), ErrorAfterUpdate },
            { new Regex("^ERROR! Password check for AppId \\d+ returned error|^Logging in user '.+?' to Steam Public\\.\\.\\.(.+?)FAILED \\(Invalid Password\\)$|FAILED \\(Invalid Password\\)$"), InvalidAuth },
            { new Regex("^ERROR! Failed to install app '\\d+' \\(Missing configuration\\)$"), MissingConfiguration },
            { new Regex("^ERROR! (.+?)$"), OtherError }
        };
    }

    /// <summary>
    /// Fails the update task with the text after "ERROR! ". UpdateTask stays set, so
    /// UpdateAndInstall's final End keeps the Failed state and this reason.
    /// </summary>
    private bool OtherError(Match match)
    {
        Logger.Error("AMP failed to update the server due to a SteamCMD error.");
        UpdateTask?.End(TaskState.Failed, match.Groups[1].Value);
        return true;
    }

    /// <summary>
    /// Only sets the flag. UpdateApp then reports failure without retrying, and UpdateAndInstall
    /// runs the base update one more time.
    /// </summary>
    private bool MissingConfiguration(Match match)
    {
        Logger.Warning("SteamCMD reported 'Missing configuration' - known SteamCMD first-run bug.");
        missingConfigRetryDue = true;
        return true;
    }

    /// <summary>
    /// Answers the login prompt by writing Password to SteamCMD's input. The "Cached credentials
    /// not found." pattern has no group, so Groups[1] is empty and the password is sent. If
    /// settings hold no stored password, Password is cleared afterwards, so a password typed in
    /// once is used for one login only.
    /// </summary>
    private bool PasswordPrompt(Match match)
    {
        // An anonymous login needs no password.
        if (match.Groups[1].Value == "anonymous")
            return true;

        proc!.StandardInput.WriteLine(Password);
        if (string.IsNullOrEmpty(settings.SteamUpdateSettings.SteamPassword))
            Password = null;

        return true;
    }

    /// <summary>
    /// Falls back to anonymous, asks the user for credentials and cancels the task. SteamCMD keeps
    /// running until it exits by itself.
    /// </summary>
    private bool InvalidAuth(Match match)
    {
        Logger.Warning("Failed to authenticate with SteamCMD. Prompting for user credentials.");
        Username = "anonymous";
        Password = null;
        messages.Push("steam_NoUsernamePassword", 5);

        UpdateTask?.End(TaskState.Cancelled);
        return true;
    }

    /// <summary>
    /// The state text is parsed as hexadecimal. For example, a state of 202 becomes 514, which is
    /// OutOfDiskSpace, and that makes UpdateApp treat the run as failed.
    /// </summary>
    private bool ErrorAfterUpdate(Match match)
    {
        ExitState = (SteamUpdateState)Convert.ToInt32(match.Groups["UpdateState"].Value, 16);
        return true;
    }

    /// <summary>
    /// Only notifies the user. The mobile confirmation has no timeout here, unlike the code prompt.
    /// </summary>
    private bool SteamGuardMobileNeeded(Match match)
    {
        Logger.Warning("Steam Guard needed!");
        messages.Push("steam_SteamGuardMobileReq", 5);
        return true;
    }

    /// <summary>
    /// Cancels any earlier timeout, then starts a new one. If no code arrives within a minute,
    /// SteamCMD is killed.
    /// </summary>
    private bool SteamGuardNeeded(Match match)
    {
        Logger.Warning("Steam Guard needed!");
        messages.Push("steam_SteamGuardReq", 5);

        // Cancelling the previous source makes its pending delay throw and end quietly, so only
        // the newest prompt can kill the process.
        cancellationTokenSource?.Cancel();
        cancellationTokenSource?.Dispose();
        cancellationTokenSource = new CancellationTokenSource();

        var timeoutCts = cancellationTokenSource;
        var cancellationToken = timeoutCts.Token;

        Task.Run(async () =>
        {
            try
            {
                // SendSteamGuardCode or CancelSteamGuard cancels this delay. The process is then
                // not killed here.
                await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken);
                if (!cancellationToken.IsCancellationRequested)
                    proc?.Kill();
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Clears the field only if no newer prompt has replaced this source in the
                // meantime. Otherwise the newer timer would lose its handle.
                if (cancellationTokenSource == timeoutCts)
                {
                    cancellationTokenSource = null;
                    timeoutCts?.Dispose();
                }
            }
        });

        return true;
    }

    /// <summary>
    /// Stops the pending timeout first, so it cannot fire later against another process, then kills
    /// SteamCMD.
    /// </summary>
    internal void CancelSteamGuard()
    {
        if (cancellationTokenSource is not null)
        {
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
        }
        proc?.Kill();
    }

    /// <summary>
    /// Requires a running SteamCMD process, because proc is dereferenced without a check. The
    /// timeout is cancelled before the code is sent, so the process is not killed while Steam
    /// checks the code.
    /// </summary>
    internal void SendSteamGuardCode(string code)
    {
        if (cancellationTokenSource is not null)
        {
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
        }

        proc!.StandardInput.WriteLine(code);
    }

    /// <summary>
    /// Cancels the task but leaves UpdateTask set. UpdateAndInstall's final End therefore keeps the
    /// Cancelled state.
    /// </summary>
    private bool Bad2FA(Match match)
    {
        Logger.Warning("Invalid SteamCMD 2FA code");
        messages.Push("steam_Bad2FA", 5);

        UpdateTask?.End(TaskState.Cancelled);
        return true;
    }

    private bool NoSubError(Match match)
    {
        Logger.Warning("No Steam subscription error!");

        // Picks the message from the credentials used for this run, not from the stored settings.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            messages.Push("steam_NoUsernamePassword", 5);
            Logger.Warning("No username and password");
        }
        else
        {
            messages.Push("steam_NoAccess", 5);
            Logger.Warning("Your steam account does not have access to this game");
        }

        // Credentials that did not come from settings are forgotten, so the next run asks for them
        // again.
        if (string.IsNullOrEmpty(settings.SteamUpdateSettings.SteamUsername) || string.IsNullOrEmpty(settings.SteamUpdateSettings.SteamPassword))
        {
            Username = null;
            Password = null;
        }

        // Abort clears UpdateTask and kills SteamCMD. UpdateAndInstall then skips the workshop
        // batches because UpdateTask is null.
        Abort(TaskState.Cancelled, "Steam login required");

        return true;
    }

    /// <summary>
    /// Returns true when a handler consumed the line. Proc_OutputDataReceived logs any other line
    /// at debug level.
    /// </summary>
    private bool ProcessOutput(string data)
    {
        // Removes ANSI colour sequences such as ESC[0m, so the anchored patterns below can match
        // the text.
        data = data.RegexReplace("\u001B\\[[\\dm;]*m", "");

        if (IgnoreOutput.IsMatch(data))
            return false;

        SteamCMDConsoleOutput?.Invoke(this, new(data));

        foreach (KeyValuePair<Regex, MessageHandlingDelegate> MessageHandler in MessageHandlers)
        {
            Match match = MessageHandler.Key.Match(data);
            if (match.Success && MessageHandler.Value(match))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Groups come from a line like " Update state (0x61) downloading, progress: 45.23 (4500 /
    /// 10000)". That gives phase "Downloading", 45 percent, 4500 bytes so far and 10000 bytes in
    /// total. The fraction of the percentage is dropped.
    /// </summary>
    private bool ProgressUpdate(Match match)
    {
        var task = match.Groups[2].Value;
        task = char.ToUpper(task[0]) + task[1..];
        var Percentage = Convert.ToInt32(match.Groups[3].Value);
        var SoFar = Convert.ToInt64(match.Groups[4].Value);
        var ToDo = Convert.ToInt64(match.Groups[5].Value);

        if (LastUpdateTask != task)
        {
            LastUpdateTask = task;
            StartUpdateTime = DateTime.UtcNow;
        }

        // Task details update only above 2 percent, when some time has passed in this phase.
        // Example: 4500 bytes after 10 seconds gives 450 B/s. The 5500 bytes left divided by 450
        // is about 12.2, shown as an ETA of 00:00:12.
        if (UpdateTask is not null && Percentage > 2)
        {
            var UpdateSeconds = DateTime.UtcNow.Subtract(StartUpdateTime);
            var UpdateSpeed = SoFar / (float)UpdateSeconds.TotalSeconds;
            var Remaining = ToDo - SoFar;

            var progressString = Utilities.GetFriendlyFileSize(ToDo);
            // Chooses bits or bytes per second from settings. Both strings round to two decimals.
            var fileSpeedString = (settings.SteamUpdateSettings.ShowDownloadSpeedInBits ? Utilities.GetFriendlyFileSizeBitsFromBytes(UpdateSpeed, 2) : Utilities.GetFriendlyFileSize(UpdateSpeed, 2)) + "/sec";
            float ETA = Remaining / UpdateSpeed;
            var ETATS = new TimeSpan(0, 0, (int)ETA);

            UpdateTask.Speed = $"{task} : {progressString}@{fileSpeedString} ETA {ETATS}";
            UpdateTask.IsIndeterminate = false;
            UpdateTask.ProgressPercent = Percentage;
        }

        UpdateProgressChange?.Invoke(this, new(Percentage, false, false));

        // Returning false lets the rest of the handlers see the line and also sends it to the
        // debug log.
        return false;
    }

    /// <summary>
    /// Must run before GetAppInfo or AppData are used. The path is relative to the process's
    /// current directory, and a missing file throws instead of leaving an empty list.
    /// </summary>
    internal async Task LoadApps(bool isShared)
    {
        var LocalFile = AppsFile;
        if (!File.Exists(AppsFile))
        {
            throw new FileNotFoundException("Apps definition file is missing.");
        }

        var appsData = await File.ReadAllTextAsync(LocalFile);
        AllApps = JsonConvert.DeserializeObject<List<AppInfo>>(appsData)!;
    }

    /// <summary>
    /// Returns the first entry with this ID, or null when there is none.
    /// </summary>
    public AppInfo? GetAppInfo(int AppID)
    {
        return AllApps.Find((AppInfo app) => app.ID == AppID);
    }

    public AppInfo? GetAppInfo(string AppName)
    {
        return AllApps.Find((AppInfo app) => app.Server == AppName);
    }

    /// <summary>
    /// Sets CurrentApp to null for an unknown ID. Script generation then throws, and UpdateApp
    /// returns a failure.
    /// </summary>
    public void SetCurrentApp(int AppID)
    {
        CurrentApp = GetAppInfo(AppID);
    }

    public void SetCurrentApp(string AppName)
    {
        CurrentApp = GetAppInfo(AppName);
    }

    /// <summary>
    /// Builds the runscript lines. With no workshop IDs the script updates the app. With workshop
    /// IDs it downloads only those items and skips app_update. Example with InstallDir 740, an
    /// anonymous login and Validate on: force_install_dir "740", login "anonymous", app_update 740
    /// validate, quit.
    /// </summary>
    private List<string> GenerateSteamCMDScript(string betaTag = "", IEnumerable<string>? WorkshopItemIDs = null)
    {
        if(CurrentApp is null)
            throw new InvalidOperationException("CurrentApp is not set!");

        // A blank username falls back to an anonymous login with an empty password.
        if (string.IsNullOrWhiteSpace(Username))
        {
            Username = "anonymous";
            Password = "";
        }

        List<string> fileContents = new()
        {
            "force_install_dir \"" + InstallDir + "\"",
            "login \"" + Username + "\""
        };

        if (ForceWindowsDownload && OS != SupportedOS.Windows)
            fileContents.Add("@sSteamCmdForcePlatformType windows");

        // The setting is multiplied by 1024, so a value of 500 writes set_download_throttle
        // 512000. A value of 0 or less writes no throttle line.
        if (settings.SteamUpdateSettings.ThrottleDownloadSpeed > 0)
            fileContents.Add($"set_download_throttle {settings.SteamUpdateSettings.ThrottleDownloadSpeed * 1024}");

        string validateFlag = Validate ? " validate" : string.Empty;

        if (WorkshopItemIDs is null)
        {
            if (CurrentApp.ID == 90)
                fileContents.Add("app_set_config 90 mod " + CurrentApp.ModName);

            string betaFlag = string.IsNullOrWhiteSpace(betaTag) ? string.Empty : " -beta " + betaTag;

            // The beta password is added even when no beta tag is set. UpdateApp masks it before
            // logging the script.
            if (!string.IsNullOrWhiteSpace(settings.SteamUpdateSettings.SteamCMDBetaPassword))
                betaFlag += " -betapassword " + settings.SteamUpdateSettings.SteamCMDBetaPassword;

            fileContents.Add($"app_update {CurrentApp.ID}{betaFlag}{validateFlag}");
        }

        // IDs are trimmed, and blank ones are skipped. A batch of "1", " 2" and "" with
        // ClientAppID 4000 becomes workshop_download_item 4000 1 and workshop_download_item 4000
        // 2.
        if (WorkshopItemIDs is not null && WorkshopItemIDs.Any())
            fileContents.AddRange(WorkshopItemIDs.Where(id => !string.IsNullOrWhiteSpace(id.Trim())).Select(id => $"workshop_download_item {CurrentApp.ClientAppID} {id.Trim()}{validateFlag}"));

        fileContents.Add("quit");
        return fileContents;
    }

    /// <summary>
    /// Downloads the SteamCMD archive for this OS into WorkingDirectory, unpacks it there and
    /// deletes the archive. Returns whether the executable now exists, not whether the download
    /// worked.
    /// </summary>
    public async Task<bool> FetchSteamCMD(IRunningTasksManager taskMgr)
    {
        if(WorkingDirectory is null)
            throw new InvalidOperationException("The working directory for SteamCMD was not set!");

        if (!Directory.Exists(WorkingDirectory))
            Directory.CreateDirectory(WorkingDirectory);

        var myUpdateTask = taskMgr.CreateTask(
            "SteamCMD Download",
            "Downloading SteamCMD",
            indeterminate: false,
            persistent: true
        );

        string url = SteamCMDDownloadURIs[OS];
        // The tar branch below passes this bare name, which resolves only because tar runs with
        // WorkingDirectory as its current directory.
        string targetFile = "steamcmddl.tmp";
        string targetPath = Path.Combine(WorkingDirectory, targetFile);

        Logger.Debug($"Saving {url} to {targetPath}");
        if (await Utilities.DownloadFileWithProgressAsync(url, targetPath, myUpdateTask))
        {
            // Unpacks the zip on Windows. A zip failure is logged and returns false, leaving the
            // temporary file in place.
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    await Utilities.ExtractZipArchiveAsync(targetPath, WorkingDirectory);
                }
                catch (Exception ex)
                {
                    Logger.WriteException(ex);
                    return false;
                }
            }
            else
            {
                await Utilities.RunUtilityAsync(Utilities.UnixUtils.tar, "zxf \"" + targetFile + "\"", Path.GetFullPath(WorkingDirectory));
            }

            File.Delete(targetPath);
            // Runs right after unpacking, so a fresh ARM64 Linux install gets its linuxarm64 link
            // before the first run.
            FixupArm64SteamCMDPath();
            myUpdateTask.End(TaskState.Finished);
        }

        return SteamCMDIsInstalled;
    }

    /// <summary>
    /// Ensures SteamCMD's <c>linuxarm64</c> resolution path exists on Linux ARM64,
    /// where the directory was historically omitted from the SteamCMD archive and
    /// its <c>linux64/steamcmd</c> launch stub segfaults.
    /// </summary>
    private void FixupArm64SteamCMDPath()
    {
        // Runs only for non-Windows ARM64 hosts with a known working directory. Every other case
        // returns at once.
        if (OS == SupportedOS.Windows || SystemType != Architecture.aarch64 || WorkingDirectory is null)
            return;

        try
        {
            var arm64Dir = Path.Combine(WorkingDirectory, "linuxarm64");
            // Prefers linux64 over linux32, and takes whichever one contains a steamcmd binary. If
            // neither does, nothing is linked.
            var source = new[] { "linux64", "linux32" }
                .FirstOrDefault(dir => File.Exists(Path.Combine(WorkingDirectory, dir, "steamcmd")));
            if (source is null)
                return;

            var arm64Info = new DirectoryInfo(arm64Dir);
            // An existing link to the right folder is kept. A link to another folder is removed
            // and recreated. A real linuxarm64 directory is left alone.
            if (arm64Info.LinkTarget is not null)
            {
                if (arm64Info.LinkTarget == source)
                    return;

                arm64Info.Delete();
            }
            else if (arm64Info.Exists)
            {
                return;
            }

            // The target is the bare folder name, so the link is relative and resolves inside
            // WorkingDirectory.
            Directory.CreateSymbolicLink(arm64Dir, source);
            Logger.Info($"Created SteamCMD arm64 compatibility symlink: linuxarm64 -> {source}");
        }
        catch (Exception ex)
        {
            Logger.Warning($"Couldn't create the SteamCMD arm64 compatibility symlink: {ex.Message}");
        }
    }

    /// <summary>
    /// Throws if WorkingDirectory is unset, and for an OS missing from SteamCMDAppPath.
    /// </summary>
    public bool SteamCMDIsInstalled => File.Exists(Path.Combine(WorkingDirectory!, SteamCMDAppPath[OS]));

    /// <summary>
    /// Returns the task at once, while the work runs in the background. Null workshop IDs fall back
    /// to the configured list.
    /// </summary>
    public RunningTask UpdateAndInstallApplication(string appName, string betaTag = "", List<string>? WorkshopItemIDs = null)
    {
        // so we can update 20+ mods at once, we do all the work asynchronously
        var realUpdateTask = taskmgr.CreateTask(
            "Updating...",
            "Updating " + appName,
            indeterminate: true,
            persistent: true
        );

        // set this so the server gets the 'Stop' call and cancels at once, rather than added to a queue
        realUpdateTask.FastDismiss = true;

        realUpdateTask.RunAsync(async t =>
        {
            await UpdateAndInstall(appName, betaTag, WorkshopItemIDs ?? settings.SteamWorkshop.WorkshopItemIDs, realUpdateTask);
        });

        return realUpdateTask;
    }

    /// <summary>
    /// Same as UpdateAndInstallApplication, but passes isRetry so UpdateAndInstall counts the
    /// attempt. The task name shows the attempt number as RetryAttempts + 1 out of
    /// AutomaticRetryLimit.
    /// </summary>
    private RunningTask RetryInstallApplication(string appName, string betaTag, IEnumerable<string>? WorkshopItemIDs = null)
    {
        var realUpdateTask = taskmgr.CreateTask(
            "Updating...",
            $"Updating {appName} (Retry attempt {RetryAttempts + 1} of {settings.SteamUpdateSettings.AutomaticRetryLimit})",
            indeterminate: true,
            persistent: true
        );

        realUpdateTask.FastDismiss = true;

        realUpdateTask.RunAsync(async t =>
        {
            await UpdateAndInstall(appName, betaTag, WorkshopItemIDs ?? settings.SteamWorkshop.WorkshopItemIDs, realUpdateTask, true);
        });

        return realUpdateTask;
    }

    /// <summary>
    /// Owns one update from start to end. It refuses to start while UpdateTask is set, and it
    /// clears UpdateTask on every exit path after claiming it. Handlers and Abort can end or clear
    /// the task while SteamCMD runs, and the later steps check UpdateTask again.
    /// </summary>
    private async Task<ActionResult> UpdateAndInstall(string appName, string betaTag = "", IEnumerable<string>? WorkshopItemIDs = null, RunningTask? task = null, bool isRetry = false)
    {
        if (taskmgr is null)
            throw new InvalidOperationException("Task manager not inited!");

        if (UpdateTask is not null)
        {
            Logger.Warning("Update already in progress, ignoring...");
            return ActionResult.Success;
        }

        UpdateTask = task;

        // Lets a cancel request from the task kill SteamCMD through UpdateTask_StateChanged.
        UpdateTask.StateChanged += UpdateTask_StateChanged;

        LastUpdateTask = "";

        if (string.IsNullOrWhiteSpace(InstallDir))
        {
            InstallDir = CurrentApp!.ID.ToString();
        }

        // version 2.7.0.0 fix - some mods are apps themselves, so it's erroneous to require login to even attempt to get the mod
        var toolDownload = CurrentApp!.ID == 1007;
        var workshopItems = WorkshopItemIDs?.Where(i => !string.IsNullOrWhiteSpace(i)).ToList() ?? Enumerable.Empty<string>();

        ActionResult updateResult;

        // The base app needs the account unless the app allows anonymous login. Workshop items
        // need it only when there are items and the app sets WorkshopLogin.
        bool baseRequiresLogin = !toolDownload && !CurrentApp.AnonymousLogin;
        bool workshopRequiresLogin = !toolDownload
                                     && workshopItems.Any()
                                     && CurrentApp.WorkshopLogin;

        var originalUsername = Username;
        var originalPassword = Password;
        // A password is required only for runs that need the account. Workshop-only login does not
        // count when mod downloads are suppressed.
        if (baseRequiresLogin || (!SuppressModDownloads & workshopRequiresLogin))
        {
            if (string.IsNullOrWhiteSpace(originalPassword))
            {
                messages.Push("steam_NoUsernamePassword", 5);
                UpdateProgressChange?.Invoke(this, new(0, false, true));
                UpdateTask.End(TaskState.Cancelled, "Steam login required");
                UpdateTask = null;
                return ActionResult.Failure;
            }
        }

        if (isRetry)
        {
            RetryAttempts++;
        }
        else
        {
            RetryAttempts = 0;
        }

        // Installs SteamCMD on first use. If that fails, the task ends as Failed before any script
        // runs.
        if (!SteamCMDIsInstalled)
        {
            if (!await FetchSteamCMD(taskmgr))
            {
                UpdateProgressChange?.Invoke(this, new(0, false, true));

                UpdateTask?.End(TaskState.Failed);
                UpdateTask = null;
                Logger.Error("Could not download SteamCMD.");
                return ActionResult.FailureReason("Could not download SteamCMD");
            }
        }

        try
        {
            // Each run swaps in the credentials it needs, and the finally block restores the
            // caller's after an anonymous swap. This way an anonymous base download never leaks
            // into, or wipes, a stored login, while credentials a login run forgot (a wrong
            // password, a password typed in once) stay forgotten.
            Username = baseRequiresLogin ? originalUsername : "anonymous";
            Password = baseRequiresLogin ? originalPassword : "";
            updateResult = await UpdateApp(appName, betaTag, null);

            // SteamCMD first-run bug: 'Missing configuration' intermittently fails the first
            // install on a fresh filesystem. A retry once self-heals the persistent config.
            if (missingConfigRetryDue)
            {
                Logger.Warning("Retrying update once due to SteamCMD 'Missing configuration' first-run bug.");
                // The second run resets the flag at its start. If the bug appears again, this
                // result stays a failure.
                updateResult = await UpdateApp(appName, betaTag, null);
            }
        }
        finally
        {
            if (!baseRequiresLogin)
            {
                Username = originalUsername;
                Password = originalPassword;
            }
        }

        // An aborted base update (Abort clears UpdateTask) downloads no workshop items.
        if (!toolDownload && workshopItems.Any() && !SuppressModDownloads && UpdateTask is not null)
        {
            Logger.Info("Downloading steam workshop items...");
            UpdateTask.Name = "Installing Workshop Items...";

            // Splits the items into batches of five by index. For example, 12 items become batches
            // of 5, 5 and 2, with one SteamCMD run for each batch.
            var chunks = workshopItems.Select((x, i) => new { Index = i, Value = x })
                .GroupBy(x => x.Index / 5)
                .Select(x => x.Select(v => v.Value).ToList());

            foreach (var workshopBatch in chunks)
            {
                Logger.Info($"Downloading items {string.Join(",", workshopBatch)}...");

                try
                {
                    Username = workshopRequiresLogin ? originalUsername : "anonymous";
                    Password = workshopRequiresLogin ? originalPassword : "";
                    // Each batch overwrites updateResult, so the final status and the progress
                    // event reflect the last batch.
                    updateResult = await UpdateApp(appName, betaTag, workshopBatch);
                }
                finally
                {
                    // Restored after every batch, whatever the login rule, so a handler that
                    // cleared the credentials during a batch does not carry that into the next
                    // one.
                    Username = originalUsername;
                    Password = originalPassword;
                }
            }
        }

        if (updateResult.Status)
            UpdateProgressChange?.Invoke(this, new(100, true, false));
        else
            UpdateProgressChange?.Invoke(this, new(100, false, true));

        // A task still Running is marked Finished. A task that a handler already ended keeps its
        // state and reason.
        UpdateTask?.End(UpdateTask.State == TaskState.Running ? TaskState.Finished : UpdateTask.State, UpdateTask.Reason);
        UpdateTask = null;

        return updateResult;
    }

    /// <summary>
    /// Runs SteamCMD once with a generated script and returns after the process exits. A run
    /// already holding the semaphore makes this call fail at once. On failure it may start a retry
    /// task and return that task as the result.
    /// </summary>
    internal async Task<ActionResult> UpdateApp(string appName, string betaTag, IEnumerable<string>? WorkshopItemIDs)
    {
        if (!await updateAppSemaphore.WaitAsync(0))
        {
            return ActionResult.FailureReason("An update is currently in progress");
        }

        try
        {
            if (CurrentApp is null)
                return ActionResult.FailureReason($"CurrentApp hasn't been set!");

            if (WorkingDirectory is null)
                return ActionResult.FailureReason($"The working directory for SteamCMD was not set!");

            // Clears the state that the output handlers set, so results from an earlier run do not
            // carry over.
            ExitState = SteamUpdateState.Success;
            missingConfigRetryDue = false;
            FixupArm64SteamCMDPath();

            // A new process object is created for each run. Handlers and kill calls always act on
            // the latest one through proc.
            proc = new AMPProcess
            {
                Win32RequiresConsoleAssistant = true,
                LinuxRequiresBufferFix = true,
                SensitiveCommandLine = false,
                MetricsMontioring = false
            };

            string filename = Path.Combine(WorkingDirectory, SteamCMDAppPath[OS]);
            var scriptFile = Path.Combine(WorkingDirectory, "steamscript.dat");

            var fileContents = GenerateSteamCMDScript(betaTag, WorkshopItemIDs);
            await File.WriteAllLinesAsync(scriptFile, fileContents);
            Logger.Debug($"Running {filename} +runscript {scriptFile}");
            Logger.Debug($"fileContents: {Regex.Replace(string.Join("\n", fileContents), "-betapassword \\S+", "-betapassword ********")}");

            proc.StartInfo = new ProcessStartInfo
            {
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                Arguments = "+runscript steamscript.dat",
                WorkingDirectory = WorkingDirectory,
                FileName = filename,
                CreateNoWindow = true,
                UseShellExecute = false,
                ErrorDialog = false
            };

            proc.EnableRaisingEvents = true;

            // Output handlers are attached before Start, so the first lines already reach
            // ProcessOutput.
            proc.OutputDataReceived += Proc_OutputDataReceived;
            proc.ErrorDataReceived += Proc_ErrorDataReceived;

            try
            {
                proc.Start();
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex);
                return ActionResult.FailureReason($"Couldn't run steamcmd to update application: {ex.Message}");
            }

            try
            {
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
            }
            catch (Exception ex2)
            {
                File.Delete(scriptFile);
                Logger.WriteException(ex2);
                return ActionResult.FailureReason("Unable to read output from srcds process, update progress will not be available.");
            }

            StartUpdateTime = DateTime.UtcNow;
            ActionResult result;
            try
            {
                // The base wait also lets the last output lines through their handlers, which
                // decide the result (a login or subscription error printed just before exit).
                await ((Process)proc).WaitForExitAsync();
                if (ExitState != SteamUpdateState.Success)
                {
                    Logger.Warning($"SteamCMD last reported exit state was {ExitState}");
                }
                // The result depends on the exit code alone. ExitState only adds detail to the
                // failure text here.
                result = proc.ExitCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"SteamCMD failed with exit code {proc.ExitCode} ({ExitState})");
            }
            catch (Exception ex3)
            {
                result = ActionResult.FailureReason($"SteamCMD could not be executed: {ex3.Message}");
            }
            finally
            {
                if (!settings.SteamUpdateSettings.KeepSteamCMDScripts)
                {
                    File.Delete(scriptFile);
                } else {
                    // Kept scripts are renamed with a local timestamp, so each run leaves its own
                    // copy.
                    File.Move(scriptFile, $"{scriptFile}-{DateTime.Now.ToString("yyyyMMdd-HHmmss")}.dat", overwrite: true);
                }
            }

            // Retry depends on ExitState, not on the exit code. A nonzero exit with no "Error!
            // App" line keeps the Success state and returns the failed result without a retry.
            if (ExitState == SteamUpdateState.Success && !missingConfigRetryDue)
            {
                Logger.Info("SteamCMD Update successful");

                // Links workshop items only after a batch run that had items and only when a link
                // target folder is set.
                if ((WorkshopItemIDs?.Any() ?? false) && !string.IsNullOrWhiteSpace(SteamWorkshopInstallDir))
                    await SyncWorkshopItems(WorkshopItemIDs!);
            }
            else
            {
                // Never retried automatically here, because UpdateAndInstall already runs the base
                // update again once.
                if (missingConfigRetryDue)
                    return ActionResult.FailureReason("SteamCMD missing configuration");

                if (settings.SteamUpdateSettings.AutomaticallyRetryOnFailure)
                {
                    Logger.Warning($"Steamcmd update failure - {ExitState}");

                    if (RetryAttempts < settings.SteamUpdateSettings.AutomaticRetryLimit)
                    {
                        return RetryInstallApplication(appName, betaTag, WorkshopItemIDs);
                    }
                    else
                    {
                        // Resets the counter when the limit is reached, so the next manual update
                        // starts from zero.
                        RetryAttempts = 0;
                        return ActionResult.FailureReason("Retry limit reached");
                    }
                }
            }

            return result;
        }
        finally
        {
            updateAppSemaphore.Release();
        }
    }

    /// <summary>
    /// Links each downloaded workshop item from SteamCMD's content folder into
    /// SteamWorkshopInstallDir. An existing target is never overwritten. The first failed link
    /// stops the loop.
    /// </summary>
    private async Task SyncWorkshopItems(IEnumerable<string> WorkshopItemIDs)
    {
        Logger.Info("Syncing steam workshop items...");

        if (!Directory.Exists(SteamWorkshopInstallDir))
        {
            Directory.CreateDirectory(SteamWorkshopInstallDir!);
        }

        foreach (var dir in Directory.GetDirectories(SteamWorkshopInstallDir!))
        {
            var itemDir = Path.Combine(SteamWorkshopInstallDir!, dir);

            if (!Directory.Exists(itemDir))
            {
                Logger.Info($"Removing deleted workshop item {dir} from {itemDir}");

                Directory.Delete(itemDir);
            }
        }

        foreach (var item in WorkshopItemIDs)
        {
            // IDs containing a double quote are skipped, because they would break the quoted paths
            // in the command lines below.
            if (item.Contains('"'))
                continue;

            // The source is the item's folder under the app's install directory, grouped by
            // ClientAppID.
            var sourceItemDir = Path.GetFullPath(Path.Combine(WorkingDirectory!, InstallDir!,
                "steamapps", "workshop", "content", CurrentApp!.ClientAppID.ToString(), item));

            var targetItemDir = Path.GetFullPath(Path.Combine(SteamWorkshopInstallDir!, item));

            if (Directory.Exists(sourceItemDir) && !Directory.Exists(targetItemDir))
            {
                Logger.Info($"Linking workshop item {item} from {sourceItemDir} to {targetItemDir}");

                int res;

                // Linux uses a symbolic link. Every other system goes through cmd.exe and makes a
                // directory junction with mklink /J.
                if (OperatingSystem.IsLinux())
                    res = await Utilities.RunUtilityAsync("ln", $"-s \"{sourceItemDir}\" \"{targetItemDir}\"", WorkingDirectory);
                else
                    res = await Utilities.RunUtilityAsync("cmd.exe", $"/C mklink /J \"{targetItemDir}\" \"{sourceItemDir}\"", "");

                if (res != 0)
                {
                    Logger.Error($"Failed to create symlink, return code {res}");
                    break;
                }
            }
        }
    }

    /// <summary>
    /// SteamCMD's standard error is logged as warnings and never reaches the handlers. A null line
    /// marks the end of the stream.
    /// </summary>
    private void Proc_ErrorDataReceived(object sender, DataReceivedEventArgs e)
    {
        if (e.Data is null)
            return;

        Logger.Warning(e.Data);
    }

    /// <summary>
    /// A null line marks the end of the stream. Handled lines are not logged again here.
    /// </summary>
    private void Proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
    {
        if (e.Data is null)
            return;

        if (!ProcessOutput(e.Data))
            Logger.Debug(e.Data);
    }

    public void Abort(TaskState State = TaskState.Failed, string? Reason = null)
    {
        // With no update running this does nothing, so the process is only stopped while a task
        // owns it.
        if (UpdateTask is not null)
        {
            UpdateTask.End(State, Reason);
            UpdateTask = null;
            proc?.Kill();
        }
    }

    /// <summary>
    /// For example, 60 gives one minute past the Unix epoch in UTC.
    /// </summary>
    public static DateTime UnixTimeToDateTime(int seconds)
    {
        // Unix timestamp is seconds past epoch
        return Epoch.AddSeconds(seconds);
    }

    /// <summary>
    /// Null when the check failed, so a failure is not read as "no update".
    /// </summary>
    public Task<bool?> CheckForUpdates() => settings.SteamUpdateSettings.UpdateCheckMethod switch
    {
        SteamCMDSettings.UpdateCheckMethod.ByTimestamp => CheckForUpdatesByUpdateDate(),
        SteamCMDSettings.UpdateCheckMethod.ByBuildID => CheckForUpdatesByBuildID(),
        _ => Task.FromResult<bool?>(null)
    };

    /// <summary>
    /// Compares the local manifest's LastUpdated with the branch's timeupdated from the web API.
    /// The branch is BetaTag, or "public" when none is set. A missing or zero value on either side
    /// gives null.
    /// </summary>
    public async Task<bool?> CheckForUpdatesByUpdateDate()
    {
        try
        {
            if (CurrentApp == null)
            {
                Logger.Error("CurrentApp is null. Cannot check for updates.");
                return null;
            }

            Logger.Info($"Checking current version info for {CurrentApp.ID}...");
            var manifestJson = await GetCurrentAppManifest();
            if (manifestJson == null)
            {
                Logger.Error($"Failed to get current app manifest.");
                return null;
            }

            // A manifest that was not found arrives as an empty object, so this becomes 0 and
            // leads to null.
            var currentTimeUpdated = Convert.ToInt32(manifestJson["AppState"]?["LastUpdated"] ?? 0);
            if (currentTimeUpdated == 0)
            {
                Logger.Error($"Failed to retrieve current version info for {CurrentApp.ID}.");
                return null;
            }
            var currentVersionTimestamp = UnixTimeToDateTime(currentTimeUpdated);

            Logger.Info($"Checking latest version info for {CurrentApp.ID}...");

            var appData = await GetAppManifestData();
            var timeUpdated = Convert.ToInt32(appData?["data"]?[CurrentApp.ID.ToString()]?["depots"]?["branches"]?[CurrentApp.BetaTag ?? "public"]?["timeupdated"] ?? 0);
            if (timeUpdated == 0)
            {
                Logger.Error($"Failed to retrieve latest version info for {CurrentApp.ID}.");
                return null;
            }
            var latestVersionTimestamp = UnixTimeToDateTime(timeUpdated);

            Logger.Info($"Checked updates for {CurrentApp.ID} - current timestamp is {currentVersionTimestamp} - latest version is {latestVersionTimestamp}");
            // Only a strictly newer remote time counts. Local 100 with remote 150 gives true, and
            // equal times give false.
            return timeUpdated > currentTimeUpdated;
        }
        catch (Exception ex)
        {
            Logger.Error($"An error occurred while checking for updates: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Works like the timestamp check but compares buildid values. Local 5 with remote 7 gives
    /// true, and 7 against 7 gives false.
    /// </summary>
    public async Task<bool?> CheckForUpdatesByBuildID()
    {
        try
        {
            if (CurrentApp == null)
            {
                Logger.Error("CurrentApp is null. Cannot check for updates.");
                return null;
            }

            Logger.Info($"Checking current version info for {CurrentApp.ID}...");
            var manifestJson = await GetCurrentAppManifest();
            if (manifestJson == null)
            {
                Logger.Error($"Failed to get current app manifest.");
                return null;
            }
            var currentBuildId = Convert.ToInt32(manifestJson["AppState"]?["buildid"] ?? 0);
            if (currentBuildId == 0)
            {
                Logger.Error("Current build ID is 0. Cannot check for updates.");
                return null;
            }

            Logger.Debug($"BetaTag: {CurrentApp.BetaTag}");
            Logger.Debug($"Checking latest build info for {CurrentApp.ID}...");

            var appData = await GetAppManifestData();
            if (appData == null)
            {
                Logger.Error("Failed to get latest app manifest data.");
                return null;
            }

            var latestBuildId = Convert.ToInt32(appData["data"]?[CurrentApp.ID.ToString()]?["depots"]?["branches"]?[CurrentApp.BetaTag ?? "public"]?["buildid"] ?? 0);
            if (latestBuildId == 0)
            {
                Logger.Error("Latest build ID is 0. Cannot check for updates.");
                return null;
            }

            Logger.Info($"Checked updates for {CurrentApp.ID} - current build is {currentBuildId} - latest build is {latestBuildId}");
            return latestBuildId > currentBuildId;
        }
        catch (Exception ex)
        {
            Logger.Error($"An error occurred while checking for updates: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Looks first at WorkingDirectory/&lt;ID&gt;/steamapps, which matches the default InstallDir,
    /// then searches every folder below WorkingDirectory and takes the first match. When the file
    /// is not found or cannot be parsed, it returns an empty object rather than null.
    /// </summary>
    public async Task<JObject?> GetCurrentAppManifest()
    {
        var filePath = Path.Combine(WorkingDirectory!, CurrentApp!.ID.ToString(), "steamapps", $"appmanifest_{CurrentApp.ID}.acf");

        if (!File.Exists(filePath))
        {
            Logger.Debug($"App manifest file not found at {filePath}. Searching in {WorkingDirectory}...");
            var foundFiles = Directory.GetFiles(WorkingDirectory!, $"appmanifest_{CurrentApp.ID}.acf", SearchOption.AllDirectories);
            if (foundFiles.Length == 0)
            {
                Logger.Error($"App manifest file not found in any location within {WorkingDirectory}");
                return new JObject();
            }
            filePath = foundFiles[0];
        }

        try
        {
            var contents = await File.ReadAllTextAsync(filePath);

            // The manifest uses SteamCMD's key-value text format, so it must be converted before
            // it can be read as JSON.
            var json = JSONifySteamCMDOutput(contents);

            return (JObject?)JsonConvert.DeserializeObject(json);
        }
        catch (Exception ex)
        {
            Logger.Error($"Error reading or parsing app manifest file: {filePath}. Exception: {ex.Message}");
            return new JObject();
        }
    }

    /// <summary>
    /// Queries the configured info API with the app ID appended. It makes up to three attempts with
    /// a one-second pause after each failure, and only a reply whose status is "success" is
    /// accepted. Returns null when all attempts fail.
    /// </summary>
    public async Task<JObject?> GetAppManifestData()
    {
        if (CurrentApp is null)
            throw new InvalidOperationException("CurrentApp hasn't been set!");

        HttpClient httpClient = new HttpClient();

        string SteamCMDAPI = $"{settings.SteamUpdateSettings.SteamCMDInfoAPI}{CurrentApp.ID}";

        httpClient.DefaultRequestHeaders.Clear();
        httpClient.DefaultRequestHeaders.Add("user-agent", "CaldaNix-AMP-SteamCMDPlugin");

        for (var i = 0; i < 3; i++)
        {
            try
            {
                var rawData = await httpClient.GetStringAsync(SteamCMDAPI).ConfigureAwait(continueOnCapturedContext: false);
                Logger.Debug($"Got response from {SteamCMDAPI} - {rawData}");
                var data = JsonConvert.DeserializeObject<JObject>(rawData);
                // Empty replies and replies with any other status are logged and retried.
                if (!string.IsNullOrWhiteSpace(rawData) && (string)data!["status"]! == "success")
                    return data;

                Logger.Error($"Failed to get response from {SteamCMDAPI} - {rawData}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to get response from {SteamCMDAPI} - {ex.Message}");
            }

            await Task.Delay(1000);
        }

        return null;
    }

    /// <summary>
    /// Turns SteamCMD's key-value text into JSON with a series of regex rewrites. It adds a colon
    /// after each quoted key at the start of a line, adds commas between entries, removes trailing
    /// commas before a closing brace and wraps the result in braces. Example: "AppState" {
    /// "buildid" "123" } becomes {"AppState": {"buildid": "123"}}.
    /// </summary>
    public static string JSONifySteamCMDOutput(string Input)
    {
        var JSONString = Input;

        // Drops a leading "CPID: <number>" line and anything like it before the key-value text.
        if (JSONString.StartsWith("CPID"))
            JSONString = JSONString.RegexReplace("^CPID: \\d+\\s+(.+)", "$1", RegexOptions.Singleline);

        // Keeps just the block that follows a line starting with AppID, so surrounding SteamCMD
        // output is left out.
        JSONString = JSONString.RegexReplace(".+\\n}\\r?\\nAppID.+?\\r?\\n(.+?\\n}).+", "$1", RegexOptions.Singleline);
        // Removes // comments up to the end of each line.
        JSONString = JSONString.RegexReplace("\\s*\\/\\/.+$", "", RegexOptions.Multiline);
        JSONString = JSONString.RegexReplace("^(\\s*)(\"[\\w\\d-_\\.]+?\")(\\r?\\n|\\s)", "$1$2:$3", RegexOptions.Multiline);
        JSONString = JSONString.RegexReplace("\"\\r?\\n", "\",\r\n", RegexOptions.Multiline);
        // A closing brace followed by another key on the next line needs a comma between the two.
        JSONString = JSONString.RegexReplace("}(\\r?\\n^\\s*\")", "},$1", RegexOptions.Multiline);
        JSONString = JSONString.RegexReplace(",(\\r?\\n\\s*})", "$1", RegexOptions.Multiline);
        // Doubles each backslash, so Windows paths become valid JSON escapes. For example, C:\x
        // becomes C:\\x.
        JSONString = JSONString.RegexReplace("\\\\", "\\\\", RegexOptions.Multiline);
        JSONString = "{\n" + JSONString + "}";

        return JSONString;
    }

    public void Dispose()
    {
        proc?.Dispose();
        cancellationTokenSource?.Dispose();
        updateAppSemaphore?.Dispose();
    }

    /// <summary>
    /// SteamCMD is killed even when UpdateTask has already been cleared, so a late cancel still
    /// stops the process.
    /// </summary>
    private void UpdateTask_StateChanged(object? sender, TaskStateChangedEventArgs e)
    {
        // Only a cancel request kills SteamCMD and moves the task to Cancelled. Then the
        // handler unhooks itself.
        if (e.NewState != TaskState.PendingCancellation)
            return;

        proc?.Kill();

        if (UpdateTask is null)
            return;

        UpdateTask.End(TaskState.Cancelled);
        UpdateTask.StateChanged -= UpdateTask_StateChanged;
    }
};
