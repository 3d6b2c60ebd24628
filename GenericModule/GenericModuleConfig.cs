/*
 * Holds the whole description of a generic application as four setting sections, and turns the
 * templated strings of the App section into concrete values. Every templating method builds a
 * fresh lookup from the current App settings, ports and paths on each call and hands it to
 * FormatFrom. Edits to AppSettings, Ports or the directories therefore show up in the next result
 * without any refresh step. The update stage type and the enums are plain data, and nothing in
 * this class acts on them.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GenericModule
{
    /// <summary>
    /// Everything GenericApp runs is data: which program, how it is started, stopped and updated, and
    /// which console lines mean what. Values may hold templates: {Name} is replaced with the app
    /// setting Name, {GenericModule.App.Ports.$Ref} with the port whose Ref is given, and
    /// {$ApplicationIPBinding}, {$RemoteAdminPassword}, {$FullRootDir}, {$FullBaseDir} and
    /// {$FormattedArgs} (the command line built from the settings manifest) with their values.
    /// </summary>
    public class GenericModuleConfig : SettingStore
    {
        public enum AdminMethods { None, STDIO, QuakeRCON, GoldSrcRCON, SourceRCON, TelnetRCON, BattlEyeRCON, WebRCON, PinballWizard }

        /// <summary>
        /// A Flags set whose values are powers of two and combine, so 5 (1 | 4) means
        /// WindowsBufferedConsole together with WindowsUnityCompatibility, and None is the empty
        /// set.
        /// </summary>
        [Flags]
        public enum CompatibilityModes { None = 0, WindowsBufferedConsole = 1, LinuxBufferedConsole = 2, WindowsUnityCompatibility = 4 }

        /// <summary>
        /// The names from SIGINT on are passed to kill as the signal name.
        /// </summary>
        public enum ExitMethod { None, EndStream, Esc, CtrlC, CtrlD, Kill, String, WM_CLOSE, WM_QUIT, WriteToFile, OS_CLOSE, SIGINT, SIGTERM, SIGKILL }

        public enum RCONPasswordTransform { None, MD5_Upper, MD5_Lower, Prefix }

        public enum ReadyIndicator { NoIndicator, RegexMatch, RCONConnected }

        public enum SelectIPMode { Loopback, AutomaticWanlan }

        /// <summary>
        /// What may wake a sleeping app: nothing but a user, a Steam query, or any traffic to the app port.
        /// </summary>
        public enum SleepWakeupModes { ManualWake, SteamQuery, AnyTraffic }

        public enum TelnetNewLineType { Default, Windows, Linux }

        public enum UpdateSteps
        {
            None, FetchURL, CopyFilePath, MoveFile, SteamCMD, Executable, GithubRelease, FetchURLfromJQ, SetExecutableFlag, CreateFile, CreateDirectory,
            CreateSymlink, GitRepo, StartApplication, WaitForStartupComplete, ExtractArchive, ShutdownApplication, DelegateToPlugin, Pause, RunConsoleCommand,
            Bash, PowerShell, CMD, Wine32, Wine64, Proton
        }

        /// <summary>
        /// One stage of an update (or of the stages run before each start).
        /// </summary>
        public class UpdateSourceInfo
        {
            public string UpdateStageName { get; set; }
            public UpdateSteps UpdateSource { get; set; }
            /// <summary>
            /// The string parts of a stage default to empty rather than null, unlike
            /// UpdateStageName and the condition pair, which stay null when not set.
            /// </summary>
            public string UpdateSourceData { get; set; } = "";
            public string UpdateSourceArgs { get; set; } = "";
            public string UpdateSourceVersion { get; set; } = "";
            public string UpdateSourceTarget { get; set; } = "";
            public string UpdateSourceExtra { get; set; } = "";
            /// <summary>
            /// The stage runs only when this app setting holds UpdateSourceConditionValue.
            /// </summary>
            public string UpdateSourceConditionSetting { get; set; }
            public string UpdateSourceConditionValue { get; set; }
            public bool UnzipUpdateSource { get; set; }
            public bool OverwriteExistingFiles { get; set; }
            public bool DeleteAfterExtract { get; set; }
            public bool SkipOnFailure { get; set; }
            public bool OneShot { get; set; }
            public bool RunInBackground { get; set; }
            public bool IsFastStage { get; set; }
            public SupportedOS ForceDownloadPlatform { get; set; }

            /// <summary>
            /// A shallow copy: every property is copied as it stands, and setting a property on the
            /// clone leaves the original unchanged.
            /// </summary>
            public UpdateSourceInfo Clone() => (UpdateSourceInfo)MemberwiseClone();

            /// <summary>
            /// Falls back to the step type when no stage name is set, so a stage with no name, type
            /// FetchURL and data x prints as FetchURL (FetchURL: x).
            /// </summary>
            public override string ToString() => $"{UpdateStageName ?? UpdateSource.ToString()} ({UpdateSource}: {UpdateSourceData})";
        }

        public class AppSettingsSection : SettingSectionStore
        {
            public string DisplayName = "Application";
            public string BaseDirectory = "./generic/";
            /// <summary>
            /// The application's own directory, relative to the host's; it ends with a separator.
            /// </summary>
            public string RootDir = "./generic/";
            public string WorkingDir = "";
            public string ExecutableLinux = "";
            public string ExecutableWin = "";
            /// <summary>
            /// Defaults to nothing but the built-in {$FormattedArgs} template, so unless changed
            /// the command line is exactly the string GetCommandLineArgs receives.
            /// </summary>
            public string CommandLineArgs = "{$FormattedArgs}";
            public string CommandLineParameterFormat = "-{0} \"{1}\"";
            public string CommandLineParameterDelimiter = " ";
            /// <summary>
            /// The values are templated when read through GetEnvironmentVariables, but the keys are
            /// used as written.
            /// </summary>
            public Dictionary<string, string> EnvironmentVariables = new();
            /// <summary>
            /// The values of the settings in the settings manifest, by FieldName.
            /// </summary>
            public Dictionary<string, string> AppSettings = new();
            public List<PortRequirement> Ports = new();
            public string ApplicationIPBinding = "0.0.0.0";
            public bool ForceIPBinding;
            public bool SupportsIPv6;
            public int MaxUsers = 10;
            public bool HasReadableConsole = true;
            public bool HasWriteableConsole = true;
            public CompatibilityModes Compatibility;
            public ReadyIndicator ApplicationReadyMode = ReadyIndicator.RegexMatch;
            public bool RapidStartup;
            public ExitMethod ExitMethod = ExitMethod.Kill;
            /// <summary>
            /// Used instead of ExitMethod on Linux unless None.
            /// </summary>
            public ExitMethod ExitMethodLinux = ExitMethod.None;
            public string ExitString = "";
            public string ExitFile = "";
            public int ExitTimeout = 30;
            public AdminMethods AdminMethod = AdminMethods.STDIO;
            public string AdminPortRef = "";
            public RCONPasswordTransform AdminLoginTransform;
            public string LoginTransformPrefix = "";
            public string RemoteAdminPassword = "";
            public bool UseRandomAdminPassword;
            public bool PersistRandomPassword;
            public int RCONConnectDelaySeconds = 5;
            public string RCONHeartbeatCommand = "";
            public double RCONHeartbeatMinutes;
            public SelectIPMode RCONSelectIPMethod;
            public bool IgnoreSTDOUTAfterRCON;
            public string TelnetLoginFormat = "{0}";
            public TelnetNewLineType TelnetNewLineType;
            public bool UDPLogger;
            public string MonitorChildProcessName = "";
            public bool MonitorDirectChildOnly;
            public bool DumpFullChildProcessTree;
            public bool UseLinuxIOREDIR;
            public List<UpdateSourceInfo> UpdateSources = new();
            public List<UpdateSourceInfo> PreStartStages = new();
            public bool HasSuccessfullyUpdatedAtLeastOnce;
            public bool SmartExcludeSupported;
            public List<string> SmartExcludeExemptions = new();
            public bool SteamUpdateAnonymousLogin = true;
            public bool SteamForceLoginPrompt;
            public string SteamWorkshopDownloadLocation = "";
            public bool SupportsUniversalSleep;
            public string UniversalSleepSteamQueryPortRef = "";
            public string UniversalSleepApplicationUDPPortRef = "";
            public SleepWakeupModes WakeupMode;

            /// <summary>
            /// Builds the lookup for one templating pass, fresh on each call so it reflects the
            /// settings as they are at that moment.
            /// </summary>
            private Dictionary<string, string> TemplateValues(SupportedOS os, string formattedArgs = "")
            {
                // Starts from a copy of AppSettings, so templating never alters the stored
                // settings, and the built-in $ keys overwrite any setting of the same name. The
                // full paths are resolved against the process's current directory: RootDir
                // ./generic/ with a current directory of /srv/host gives /srv/host/generic/.
                var values = new Dictionary<string, string>(AppSettings)
                {
                    ["$ApplicationIPBinding"] = ApplicationIPBinding,
                    ["$RemoteAdminPassword"] = RemoteAdminPassword,
                    ["$FullRootDir"] = Path.GetFullPath(RootDir),
                    ["$FullBaseDir"] = Path.GetFullPath(BaseDirectory),
                    ["$FormattedArgs"] = formattedArgs
                };
                // Port entries are added last, so they replace any setting or built-in with the
                // same key; the value is the port number as text.
                foreach (var port in Ports)
                    values[PortRequirement.RefNode(null, port.Ref)] = port.Port.ToString();
                return values;
            }

            /// <summary>
            /// A null value yields an empty string. $FormattedArgs is empty here, so
            /// {$FormattedArgs} in an ordinary value is replaced by nothing; only
            /// GetCommandLineArgs supplies it.
            /// </summary>
            public string GetTemplatedValue(string value, SupportedOS os) => (value ?? "").FormatFrom(TemplateValues(os));

            /// <summary>
            /// As GetTemplatedValue, with the substituted values escaped for use inside a regex.
            /// </summary>
            public string GetEscapedTemplatedValue(string value, SupportedOS os) =>
                (value ?? "").FormatFrom(TemplateValues(os).ToDictionary(p => p.Key, p => Regex.Escape(p.Value ?? "")));

            /// <summary>
            /// The only method that fills $FormattedArgs, which it sets to formattedParams; a null
            /// CommandLineArgs gives an empty command line.
            /// </summary>
            public string GetCommandLineArgs(SupportedOS os, string formattedParams) => (CommandLineArgs ?? "").FormatFrom(TemplateValues(os, formattedParams));

            /// <summary>
            /// The result is deferred: the values are templated each time it is enumerated, so a
            /// change to the settings between two enumerations shows in the later one.
            /// </summary>
            public IEnumerable<KeyValuePair<string, string>> GetEnvironmentVariables(SupportedOS os) =>
                EnvironmentVariables.Select(v => new KeyValuePair<string, string>(v.Key, GetTemplatedValue(v.Value, os)));
        }

        public class ConsoleSettingsSection : SettingSectionStore
        {
            public string AppReadyRegex = "";
            public string UserJoinRegex = "";
            public string UserLeaveRegex = "";
            public string UserChatRegex = "";
            public string ThrowawayMessageRegex = "";
            public string FilterMatchRegex = "";
            public string FilterMatchReplacement = "";
            public string UpdateAvailableRegex = "";
            public string MetricsRegex = "";
            public string PreConnectRegex = "";
            public string ConnectIPRegex = "";
            public string HideFromConsoleRegex = "";
        }

        public class LimitsSettingsSection : SettingSectionStore
        {
            public int AutoRetryCount = 5;
            public bool SleepMode;
            public bool SleepOnStart;
            public int SleepDelayMinutes = 10;
            public int DozeDelay = 5;
            public int SleepStartThresholdSeconds = 60;
        }

        public class MetaSettingsSection : SettingSectionStore
        {
            public string ExtraSetupStepsURI = "";
            public string MinAMPVersion = "";
        }

        /// <summary>
        /// Each section is created with its defaults, so none of the four is null on a new store.
        /// </summary>
        public AppSettingsSection App = new();
        public ConsoleSettingsSection Console = new();
        public LimitsSettingsSection Limits = new();
        public MetaSettingsSection Meta = new();
    }
}
