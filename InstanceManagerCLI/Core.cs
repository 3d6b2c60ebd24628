/*
 * Parses the instance manager's command line and runs one of this class's own attribute-marked
 * task methods through reflection. Run fixes the culture and sets up the logger. It then splits
 * the arguments into positional Params and +Name value pairs, setting flag fields along the way,
 * initialises the user-manager plugin and the LocalInstanceManager, and hands off to
 * ExecuteCommand. ExecuteCommand resolves the operation with GetTaskMethod, checks admin rights
 * and argument counts, and binds parameters, prompting through Log for missing ones. It then turns
 * the task's return value into a process exit code. Help and the listing tasks read the same task
 * metadata and the shared InstanceManager, which Run must create before any task runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CubeCoders.LicencingClient;
using InstanceManagerPlugin;
using Microsoft.Win32;
using ModuleShared;
using SylaLor;
using SystemUserManagerPlugin;
using Unity;
using static InstanceManagerPlugin.LocalInstanceManager;

namespace InstanceManagerCLI;

public partial class Core : IDisposable
{
    /// <summary>
    /// Set by --nocache; the flag fields below are likewise set only by the argument loop in Run.
    /// </summary>
    private bool SkipCache = false;
    private bool CreateAsShared = false;
    private bool CreateContainer = false;
    private bool SkipNetTest = false;
    private bool ShowAdvancedTasks = false;
    private bool SkipUserTest = false;
    private bool ShowAutocompleteList = false;

    private readonly string? CustomCreatePath;

    /// <summary>
    /// Set by --strict: ExecuteCommand then fails with exit code 65537 instead of prompting when
    /// fewer positional values are given than the task requires.
    /// </summary>
    private bool StrictMode = false;
    /// <summary>
    /// True only when the first argument after the program name is "please", "would" or "kindly";
    /// it makes the parser drop filler words and tokens ending in '?', '!' or ','.
    /// </summary>
    private bool SentenceMode = false;

    private LocalInstanceManager InstanceManager;
    private ConsoleLogger Log;
    private bool disposed = false;
    /// <summary>
    /// Column widths 18, 16, 10, 15 and 5 are left-aligned, and ShowInstancesTable truncates names
    /// so they fit these widths.
    /// </summary>
    private const string RowFormat = "{0,-18} │ {1,-16} │ {2,-10} │ {3,-15} │ {4,-5} │ {5}";
    private const string InfoFormat = "{0, -18} │ {1}";
    private const string AdminMessage = "I require root/admin access to do that!";

    private SupportedOS OS => platform.OS;

    [SupportedOSPlatform("windows")]
    private static bool IsWindowsAdmin
    {
        get
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
    /// <summary>
    /// On non-Windows systems only user id 0 counts as admin; on Windows the current identity must
    /// be in the built-in Administrator role.
    /// </summary>
    private static bool RunningWithAdminRights
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return LinuxUID == 0;
            }
            return IsWindowsAdmin;
        }
    }

    /// <summary>
    /// Returns true when the user record found by the numeric id is the same as the one found by
    /// the login name, so false means the two disagree. Two missing records compare equal and also
    /// give true, as does a null UserManager. Run exits with code 85 on false.
    /// </summary>
    private static bool CheckLinuxUserMismatch(IUserManager UserManager)
    {
        if (UserManager == null) return true;
        string userId = LinuxUID.ToString();
        SystemUser? byId = UserManager.Users.FirstOrDefault(u => u.UserID == userId);
        SystemUser? byName = UserManager.Users.FirstOrDefault(u => u.Username == Environment.UserName);
        return byId == byName;
    }

    /// <summary>
    /// Refuses changes while any instance whose Module is "ADS" is running, logging the stop
    /// command for that instance, and returns true otherwise.
    /// </summary>
    private bool MayPerformModifications()
    {
        // check there's no ADS running
        AMPInstanceBase? ADSInstanceRunning = InstanceManager.Instances.FirstOrDefault(i => i.Module == "ADS" && i.Running);
        if (ADSInstanceRunning != null)
        {
            Log.Warning("Instances may not be created or modified using this tool while ADS is running. Either make the changes via ADS itself or stop ADS before making changes.");
            Log.Warning($"You can do this by running 'ampinstmgr stop {ADSInstanceRunning.InstanceName}'");
            return false;
        }
        return true;
    }

    public async Task<int> Run()
    {
        // Pins the thread and default culture to en-US so number and date formatting does not
        // depend on the machine; a failure here is ignored and the system culture stays.
        try
        {
            CultureInfo culture = CultureInfo.GetCultureInfo("en-US"); // 1033
            Thread.CurrentThread.CurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
        }
        catch { }

        // Process start logging stays off during setup and is turned back on in ExecuteCommand
        // just before the task is invoked.
        AMPProcess.LogProcessStarts = false;

        ExternalIP = Environment.GetEnvironmentVariable("EXTERNAL_IP") ?? "";
        ExternalHost = Environment.GetEnvironmentVariable("EXT_HOSTNAME") ?? "";

        CubeCoders.LicencingClient.Licencing.ServerUri = "https://auth.licensing.example/v2/service.svc";

        Log = new ConsoleLogger(OS);

        // From here on, anything written to Console.Error goes through the wrapper built on Log
        // rather than the original error stream.
        Console.SetError(new TextWriterWrapper(Log));

        Utilities.SetDefaultLogger(Log);

        bool printBanner = !Environment.GetCommandLineArgs().Contains("--nobanner");

        // This is checked before the banner is printed so the lowered verbosity already applies to
        // it; the argument loop below only skips these tokens.
        if (Environment.GetCommandLineArgs().Contains("BASHAUTOCOMPLETE") || Environment.GetCommandLineArgs().Contains("--silent"))
        {
            Log.MinLogLevel = LogLevels.LogAlways;
        }

        if (printBanner)
        {
            Log.Info($"AMP Instance Manager v{ApplicationVersion}{(string.IsNullOrWhiteSpace(Build.BuildNumber) ? "" : " build " + Build.BuildNumber)} built {Build.Timestamp}");

            Log.Info($"Stream: {AMPReleaseStreams.Continuous} / {Build.BuildSpec} - built by {"BUILDHOST/buildbot"} on {"BUILD-HOST"}");
        }

        EmbeddedFeatureManager FeatureManager = new EmbeddedFeatureManager(null);

        AMPReleaseStreams defaultStream = AMPReleaseStreams.Continuous;

        if (OperatingSystem.IsWindows())
        {
            // A parent process named like "explorer" means the tool was double-clicked, so it
            // waits for a key and exits with code 0 instead of running.
            Process? ParentProcess = ProcessExtensions.GetParent(Process.GetCurrentProcess());
            if (ParentProcess != null)
            {
                if (ParentProcess.ProcessName.Contains("explorer", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine();
                    Console.WriteLine("This is a command line application. It cannot be run by double clicking it in explorer.");
                    Console.WriteLine("You must instead run `ampinstmgr` from a command prompt.");
                    Console.WriteLine();
                    Console.WriteLine("Press any key to exit.");
                    Console.ReadKey();
                    Environment.Exit(0);
                }
            }
        }

        List<string> Params = new List<string>();

        Dictionary<string, string> Args = new Dictionary<string, string>();

        string[] cmdArgs = Environment.GetCommandLineArgs();
        string[] Politenesses = new string[] { "please", "would", "kindly" };
        // Only the first real argument decides sentence mode. For example, "please show me the
        // table" gives Params = ["table"], while "show table" gives ["show", "table"].
        SentenceMode = Politenesses.Contains(cmdArgs.Skip(1).FirstOrDefault() ?? "");

        bool UseHostNetMode = false;
        string OverlayMetaURL = "";
        bool UseOverlays = false;

        bool skipNextArg = false;
        // Index 0 is the program path, so parsing starts at 1; skipNextArg consumes the value
        // token of a flag that takes one.
        for (int i = 1; i < cmdArgs.Length; i++)
        {
            if (skipNextArg)
            {
                skipNextArg = false; continue;
            }
            string Arg = cmdArgs[i];
            Arg = DecodeBase64Arg(Arg);
            // The prefix test runs on the decoded argument, and the value is decoded the same way.
            // The value is also skipped on the next pass so it is never parsed as a flag.
            if (Arg.StartsWith('+')) // Anything starting with '+' and is between the operation and the end of the string is a key value pair of arguments
            {
                // A '+' key given as the last argument has no value and is silently dropped. A
                // repeated key makes Dictionary.Add throw ArgumentException, which is not caught
                // here. Example: "+Port 8081" gives Args["Port"] = "8081".
                if (i + 1 < cmdArgs.Length)
                {
                    Args.Add(Arg.Substring(1), DecodeBase64Arg(cmdArgs[i + 1]));
                    skipNextArg = true;
                }
            }
            else
            {
                // Every case ends in continue or return, so a matched flag never reaches Params;
                // unmatched tokens fall through to the checks below.
                switch (Arg)
                {
                    case "--silent": continue;
                    case "--nobanner": continue;
                    case "--docker-host-networking": UseHostNetMode = true; continue;
                    case "--overlay-manifest-url":
                        // This value and the --external-ip value are read straight from cmdArgs,
                        // without passing through DecodeBase64Arg.
                        if (i + 1 < cmdArgs.Length) { OverlayMetaURL = cmdArgs[i + 1]; UseOverlays = true; skipNextArg = true; }
                        continue;
                    case "--mirror":
                        if (i + 1 < cmdArgs.Length) { Console.WriteLine("Notice: --mirror is deprecated and no longer used."); skipNextArg = true; }
                        continue;
                    case "--use-overlays": UseOverlays = true; continue;
                    case "--lts": defaultStream = AMPReleaseStreams.LTS; continue;
                    case "--prerelease":
                    case "--preview": defaultStream = AMPReleaseStreams.Preview; continue;
                    case "--dev":
                    case "--development": defaultStream = AMPReleaseStreams.Development; continue;
                    case "--devlog": Log.MinLogLevel = LogLevels.LogDevelopment; continue;
                    case "--nocache": SkipCache = true; continue;
                    case "--docker": CreateContainer = true; continue;
                    case "--skip-net-test": SkipNetTest = true; continue;
                    case "--advanced": ShowAdvancedTasks = true; continue;
                    case "--skip-user-test": SkipUserTest = true; continue;
                    case "--strict": StrictMode = true; continue;
                    case "--shared": CreateAsShared = true; continue;
                    case "--external-ip":
                        if (i + 1 < cmdArgs.Length) { ExternalIP = cmdArgs[i + 1]; skipNextArg = true; }
                        continue;
                    case "--log-sensitive": AMPProcess.LogSensitiveArgs = true; continue;
                    case "-version":
                    case "--version":
                    // Exits with success before the user test and instance manager setup; the
                    // version itself is the one the banner has already printed, unless --nobanner
                    // was given.
                    case "version": return ReturnCodes.SUCCESS;
                    case "--debug": Log.MinLogLevel = LogLevels.LogDebug; continue;
                    case "BASHAUTOCOMPLETE": ShowAutocompleteList = true; continue;
                    case "would":
                    case "current":
                    case "please":
                    case "kindly":
                    case "thanks":
                    case "stream":
                    case "you":
                    case "for":
                    case "the":
                    case "me":
                    case "to":
                    case "show":
                        // Outside sentence mode these words are ordinary positional values and may
                        // be the operation or a task argument.
                        if (SentenceMode == true) continue;
                        Params.Add(Arg);
                        continue;
                }

                if (SentenceMode == true && (Arg.EndsWith('?') || Arg.EndsWith('!') || Arg.EndsWith(',')))
                {
                    continue;
                }

                // Params.Count tells whether the operation has already been collected, so
                // "--table" is accepted as the first positional while "--foo" after it is ignored.
                if (IsUnknownOption(Arg, Params.Count))
                {
                    // Anything starting with "--" that isn't the operation itself is ignored with a message.
                    Console.WriteLine("Unknown option '" + Arg + "' - ignored. Supply task arguments positionally, or as +Name Value.");
                    continue;
                }

                Params.Add(Arg); // Add argument to Params array
            }
        }

        // The plugin registers its features on the shared FeatureManager, so it has to run before
        // RequestFeature<IUserManager> below; with --skip-user-test both steps are skipped.
        if (!SkipUserTest)
        {
            PluginMain UserManagerPlugin = new PluginMain(FeatureManager, OS);
            await UserManagerPlugin.InitEmbeddedAsync();
            await UserManagerPlugin.PostInitAsync();
        }

        InstanceManager = new LocalInstanceManager(Log, Log, platform, new ConsoleTaskManager(), FeatureManager, null, null)
        {
            DefaultReleaseStream = defaultStream,
            PrintDownloadProgressToConsole = true,
            UseDockerHostNetMode = UseHostNetMode,
            SuppressDockerPsOnEveryInstanceRunningCheck = true,
            UseOverlays = UseOverlays,
            OverlayMetaURL = OverlayMetaURL,
        };

        // The autocomplete list needs InstanceManager, so it is printed here, after construction
        // but before the user check, and the process then exits with code 0.
        if (ShowAutocompleteList)
        {
            PrintAutocompleteInstanceList();
            Environment.Exit(0);
        }

        if (OperatingSystem.IsLinux() && !SkipUserTest)
        {
            if (!CheckLinuxUserMismatch(FeatureManager.RequestFeature<IUserManager>()))
            {
                Log.Error("User ID and Username don't match. If you're logging in as root and using su to change to your AMP user - make sure to specify the `-l` argument (lower case L, e.g. su -l amp or `sudo su -l`) to ensure the environment is set up correctly.");
                Log.Error("If you're using GetAMP - run 'su -l' then run GetAMP again.");
                return 85;
            }
        }

        if (InstanceManager.DefaultReleaseStream != AMPReleaseStreams.Continuous)
        {
            Log.Info($"Using {InstanceManager.DefaultReleaseStream} builds.");
        }

        return await ExecuteCommand(Params, Args);
    }

    private async Task<int> ExecuteCommand(List<string> Params, Dictionary<string, string> Args)
    {
        // When Params is empty this is null, and GetTaskMethod returns null for it, so the help
        // branch below covers both an empty command line and an unknown operation.
        string OperationName = Params.FirstOrDefault()!;
        MethodInfo? TaskMethod = GetTaskMethod(OperationName);

        if (Params.Count < 1 || TaskMethod == null)
        {
            Help();
            return ReturnCodes.SUCCESS;
        }

        // Tasks marked RequiresAdminAccess stop here with ReturnCodes.ERROR unless
        // RunningWithAdminRights is true.
        if (TaskMethod!.GetCustomAttribute<RequiresAdminAccessAttribute>() != null)
        {
            if (!RunningWithAdminRights)
            {
                Console.WriteLine(AdminMessage);
                Console.WriteLine("You must run this command with root or administrator access.");
                return ReturnCodes.ERROR;
            }
        }

        // Extra arguments supplied to us on the command line.
        List<string> commandArgs = Params.Skip(1).ToList();

        ParameterInfo[] declaredParams = TaskMethod.GetParameters();

        // Dictionary<string, string> parameters are not counted as required. For example,
        // ShowInstanceInfo has one required parameter, so "--strict info" with no name gives 1 > 0
        // and fails with 65537.
        int RequiredArgsCount = declaredParams.Count(x =>
            !x.HasDefaultValue &&
            x.ParameterType != typeof(Dictionary<string, string>));

        // Only positional values are counted; +Name value pairs do not make up for a missing
        // positional when StrictMode compares the counts.
        int suppliedArgsCount = Params.Count - 1;

        if (StrictMode && RequiredArgsCount > suppliedArgsCount)
        {
            Console.WriteLine();
            Console.WriteLine("Insufficient arguments for command " + TaskMethod.Name + ".");
            Help(Params.FirstOrDefault()!);
            return 65537;
        }

        // The binder calls this callback when a value must be asked for. The prompt text comes
        // from PromptText, or else the de-camel-cased parameter name plus its Description. A
        // DefaultValue attribute takes precedence over the C# default shown as [Default: ...].
        var BindResult = ConsoleArgumentBinder.Bind(declaredParams, commandArgs, Args, info =>
        {
            string? defaultValue = null;
            DefaultValueAttribute? declaredDefaultAttr = info.GetCustomAttribute<DefaultValueAttribute>();
            if (declaredDefaultAttr != null)
            {
                defaultValue = declaredDefaultAttr.Value?.ToString();
            }
            else if (info.HasDefaultValue)
            {
                defaultValue = info.DefaultValue?.ToString();
            }

            string? description = info.GetCustomAttribute<DescriptionAttribute>()?.Description;
            bool isPassword = info.GetCustomAttribute<PasswordPropertyTextAttribute>() != null;

            PromptTextAttribute? promptTextAttr = info.GetCustomAttribute<PromptTextAttribute>();
            string? QueryText = promptTextAttr?.Text;

            string RequestText = "Please enter value for " + info.Name.DeCamelCase() + (description != null ? " (" + description + ")" : "");
            if (QueryText == null)
            {
                QueryText = RequestText;
            }

            string queryWithDefault = QueryText + (defaultValue != null ? " [Default: " + defaultValue + "]" : "");
            var QueryValue = Log.Query(queryWithDefault, defaultValue, isPassword);

            // Parameters marked ConfirmValue are asked for twice, and a mismatch ends the process
            // with exit code 90 instead of returning to the caller.
            if (info.GetCustomAttribute<ConfirmValueAttribute>() != null)
            {
                var ConfirmValue = Log.Query("Please confirm value for " + info.Name.DeCamelCase(), null, isPassword);
                if (QueryValue != ConfirmValue)
                {
                    Log.Error("Values did not match. Aborting.");
                    Environment.Exit(90);
                }
            }

            return QueryValue;
        });

        if (BindResult.Success == false)
        {
            Console.WriteLine(BindResult.Error);
            Help(Params.FirstOrDefault()!);
            return 65537;
        }

        object[] parameterArray = BindResult.Values;

        try
        {
            AMPProcess.LogProcessStarts = true;

            // Invoke runs on this instance, so tasks see the flag fields and InstanceManager set
            // up in Run. An exception thrown by the task, or by awaiting its task below, lands in
            // the catch and gives ReturnCodes.ERROR.
            var Result = TaskMethod?.Invoke(this, parameterArray);

            // The generic Task<...> cases must come before the plain Task case, since Task<T>
            // derives from Task and would otherwise match it and lose its result. A void task
            // returns null and hits default, giving success.
            switch (Result)
            {
                case ActionResult actionResult:
                    // ActionResult and bool results both map true to 0 and false to 1.
                    return actionResult.Status ? 0 : 1;

                case Task<ActionResult> actionTask:
                    {
                        ActionResult r = await actionTask;
                        return r.Status ? 0 : 1;
                    }

                case int intResult:
                    return intResult;

                case Task<int> taskResult:
                    return await taskResult;

                case bool boolResult:
                    return boolResult ? 0 : 1;

                case Task<bool> taskBoolResult:
                    return await taskBoolResult ? 0 : 1;

                case Task task:
                    await task;
                    return ReturnCodes.SUCCESS;

                default:
                    return ReturnCodes.SUCCESS;
            }
        }
        catch (Exception ex)
        {
            Log.Error($"IM was unable to execute the requested command.");
            Log.WriteException(ex);
            return ReturnCodes.ERROR;
        }
    }

    private void PrintAutocompleteInstanceList()
    {
        // Instance names are joined on a single line separated by spaces, for shell completion to
        // split.
        Console.WriteLine(string.Join(" ", InstanceManager.Instances.Select(i => i.InstanceName)));
    }

    [ConsoleTask("Show a table of current instances.", "", "t", "table")]
    private void ShowInstancesTable()
    {
        if (InstanceManager.Instances.Any() == false)
        {
            Console.WriteLine("No instances to show.");
            // An empty list prints a message first, unlike ShowInstancesList, which goes straight
            // to CheckIfUserIsMuppet.
            CheckIfUserIsMuppet();
            return;
        }

        // Header row
        Console.WriteLine(RowFormat, "Instance Name", "Friendly Name", "Module", "IP", "Port", "Up");
        Console.WriteLine("───────────────────┼──────────────────┼────────────┼─────────────────┼───────┼───");

        // Rows are formatted in parallel, and OrderBy then sorts the finished lines by their text
        // so the output order does not depend on thread scheduling.
        InstanceManager.Instances.AsParallel()
            .Select(i =>
            {
                // Names up to 15 characters are kept; longer ones become 13 characters plus "...",
                // exactly 16, matching the column. A 20-character name is shown as its first 13
                // characters and "...".
                string friendlyName = i.FriendlyName.Length < 16 ? i.FriendlyName : i.FriendlyName.Substring(0, 13) + "...";
                // The instance name is cut at 15 characters plus "..." and padded to 18 before it
                // is wrapped by TerminalURL, so the padding is computed from the visible text.
                string instanceName = (i.InstanceName.Length < 18 ? i.InstanceName : i.InstanceName.Substring(0, 15) + "...").PadRight(18);
                string columnText = Utilities.TerminalURL(i.URL, instanceName);

                return string.Format(RowFormat,
                    columnText,
                    friendlyName,
                    i.Module.Replace("Module", ""),
                    i.IP,
                    i.Port,
                    i.Running ? "✓" : " ");
            })
            .OrderBy(l => l)
            .ForEach(Console.WriteLine);

        Console.WriteLine();
    }

    public IEnumerable<MethodInfo> GetTaskMethods()
    {
        // A task must be a non-public instance method declared on Core itself and carry
        // ConsoleTask. A PlatformSpecific attribute limits it to that OS, and without one it is
        // available everywhere. Results are sorted by method name for help output.
        return GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
            .Where(m => m.GetCustomAttribute<ConsoleTaskAttribute>() != null &&
                        (m.GetCustomAttribute<PlatformSpecificAttribute>()?.OS ?? OS) == OS)
            .OrderBy(m => m.Name);
    }

    public bool IsUnknownOption(string arg, int paramsSoFar)
    {
        // Only tokens starting with "--" can be unknown options; single-dash tokens such as "-i"
        // always go to Params.
        return
            arg.StartsWith("--") &&
            (
                paramsSoFar > 0 ||
                GetTaskMethod(arg) == null
            );
    }

    public MethodInfo? GetTaskMethod(string CommandName)
    {
        if (string.IsNullOrEmpty(CommandName)) return null;
        // Known substitutions are looked up in lower case before dashes are removed, so the
        // dictionary keys see the token as typed, dashes included.
        if (NameSubstitutions.ContainsKey(CommandName.ToLower()))
        {
            CommandName = NameSubstitutions[CommandName.ToLower()];
        }
        CommandName = CommandName.Replace("-", "");
        return GetTaskMethods()
            .FirstOrDefault(m =>
                {
                    ConsoleTaskAttribute attribute = (ConsoleTaskAttribute)m.GetCustomAttribute(typeof(ConsoleTaskAttribute))!;
                    // Matching ignores case and accepts the method name, shorthand, alias, or the
                    // name with "Instance" appended. For example, "--info" becomes "info" and "-i"
                    // becomes "i", each matching ShowInstanceInfo by its attribute values.
                    return m.Name.Equals(CommandName, StringComparison.InvariantCultureIgnoreCase) ||
                        attribute.ShortHand.Equals(CommandName, StringComparison.InvariantCultureIgnoreCase) ||
                        attribute.Alias.Equals(CommandName, StringComparison.InvariantCultureIgnoreCase) ||
                        m.Name.Equals(CommandName + "Instance", StringComparison.CurrentCultureIgnoreCase);
                }
        );
    }

    public static string ApplicationVersion
    {
        get
        {
            return Assembly.GetEntryAssembly()!.GetName().Version!.ToDisplayString();
        }
    }

    [ConsoleTask("Display Help", "", "?")]
    private void Help([Description("The command to get specific help for")] string Command = "")
    {
        // With a command name, only that task's detailed help is printed; otherwise the general
        // flag and operation list below is printed.
        if (!string.IsNullOrEmpty(Command))
        {
            Console.WriteLine();
            MethodInfo? task = GetTaskMethod(Command);
            if (task == null)
            {
                Console.WriteLine($"Unrecognised command: '{Command}' - See 'ampinstmgr Help' for details.");
                return;
            }

            ConsoleTaskAttribute methodAttr = (ConsoleTaskAttribute)task.GetCustomAttribute(typeof(ConsoleTaskAttribute))!;

            // Without an alias, a trailing "Instance" is stripped from the method name for
            // display, so a method named StartInstance would show as "--Start".
            string AliasCommand = string.IsNullOrEmpty(methodAttr.Alias) ? Regex.Replace(task.Name, @"^(.+)Instance$", "$1", RegexOptions.None) : methodAttr.Alias;

            Console.WriteLine($"--{AliasCommand}, -{methodAttr.ShortHand}:");
            Console.WriteLine(methodAttr.Description);
            if (!string.IsNullOrEmpty(methodAttr.HelpText))
            {
                Console.WriteLine();
                Console.WriteLine(methodAttr.HelpText);
                Console.WriteLine();
            }
            else
            {
                Console.WriteLine();
            }
            Console.WriteLine("Parameters:");

            ParameterInfo[] parameters = task.GetParameters();
            foreach (ParameterInfo param in parameters)
            {
                string paramName = param.Name;
                // ProvisionSettings is left out of the parameter list.
                if (paramName == "ProvisionSettings") continue;

                string desc = param.GetCustomAttribute<DescriptionAttribute>()?.Description ?? "";
                string defaultText = "";
                // IsOptional parameters show their C# default, and a null default is printed as
                // "Null".
                if (param.IsOptional)
                {
                    defaultText = " (Optional, default is " + (param.DefaultValue?.ToString() ?? "Null") + ")";
                }

                if (!string.IsNullOrEmpty(param.GetCustomAttribute<DescriptionAttribute>()?.Description))
                {
                    Console.WriteLine($" - {paramName,-20}: {param.ParameterType.Name} - {desc}{defaultText}");
                }
                else
                {
                    Console.WriteLine($" - {paramName,-20} {param.ParameterType.Name} - {defaultText}");
                }
            }

            return;
        }

        Console.WriteLine("AMP Instance Manager");
        Console.WriteLine("Syntax: ampinstmgr [Flags] [Operation] [Arguments] (Optional Arguments)");
        Console.WriteLine();
        Console.WriteLine("Available Flags:");
        Console.WriteLine();
        Console.WriteLine(" --nocache       : When creating/updating instances, do not use an existing cached copy of AMP");
        Console.WriteLine(" --silent        : Suppresses all output");
        if (ShowAdvancedTasks)
        {
            Console.WriteLine(" --nightly       : When creating instances, uses the latest nightly build of AMP");
            Console.WriteLine(" --fasttrack     : When creating instances, uses fasttrack build of AMP");
            Console.WriteLine(" --strict        : Don't prompt for any missing parameters, instead error out (may be required for use in scripts)");
            Console.WriteLine(" --skip-net-test : Don't test the network connection before creating an instance");
        }
        Console.WriteLine(" --advanced      : Show advanced operations when using the help command");
        if (OperatingSystem.IsLinux())
        {
            if (ShowAdvancedTasks)
            {
                Console.WriteLine(" --shared        : When creating instances, uses the common shared AMP installation data rather than a new set (Experiemntal!)");
                Console.WriteLine(" --log-sensitive : Include sensitive arguments (passwords, etc) in the main log. Use with care.");
            }
            Console.WriteLine(" --docker        : When creating/starting instances, start the instance inside a Podman container");
        }
        Console.WriteLine(" -version        : Display the version and exit");
        Console.WriteLine();
        Console.WriteLine("Available Operations:");
        Console.WriteLine();

        foreach (var item in GetTaskMethods())
        {
            // Advanced tasks appear only with --advanced, while hidden tasks are never listed,
            // though GetTaskMethod still resolves and runs them.
            if (!ShowAdvancedTasks && item.GetCustomAttribute<AdvancedTaskAttribute>() != null)
                continue;

            if (item.GetCustomAttribute<HiddenTaskAttribute>() != null)
                continue;

            // Optional parameters are shown in parentheses and required ones in square brackets,
            // matching the syntax line printed above.
            string parameters = string.Join(" ", item.GetParameters().Select(p => p.IsOptional ? "(" + p.Name.DeCamelCase() + ")" : "[" + p.Name.DeCamelCase() + "]").ToArray());
            ConsoleTaskAttribute task = (ConsoleTaskAttribute)item.GetCustomAttribute(typeof(ConsoleTaskAttribute))!;

            string ConsoleName = string.IsNullOrEmpty(task.ShortHand) ? "--" + item.Name : "--" + item.Name + ", -" + task.ShortHand;

            Console.WriteLine(" " + ConsoleName + " " + parameters);
            Console.WriteLine("   " + task.Description);
            Console.WriteLine();
        }
    }

    [ConsoleTask("Print the information for current instances as a list.", "", "l", "list")]
    private void ShowInstancesList()
    {
        // Check if there are any instances created
        if (InstanceManager.Instances.Any() == false)
        {
            CheckIfUserIsMuppet();
            return;
        }

        // Print the info of each instance
        InstanceManager.Instances.ForEach(PrintInstance);
    }

    [ConsoleTask("Show the information for a given instance.", "", "i", "info")]
    private int ShowInstanceInfo(string InstanceName)
    {
        // A null result means no match, and the task returns NO_SUCH_INSTANCE, which
        // ExecuteCommand passes through unchanged as the exit code.
        AMPInstanceBase? instance = GetInstance(InstanceName, false);
        if (instance == null)
        {
            Log.Error($"No such instance matching name: '{InstanceName}'");
            return ReturnCodes.NO_SUCH_INSTANCE;
        }
        PrintInstance(instance);

        return ReturnCodes.SUCCESS;
    }
}
