/*
 * Switches an instance between release streams and runs the first-time quick start, which creates
 * and launches an ADS instance; a small helper reads a file's size and modification time. Both
 * workflows go through InstanceManager for lookup, stream changes, creation, upgrades and exit
 * waits, and report outcomes as ReturnCodes integers. QuickStart runs in a fixed order: permission
 * check, reuse of any existing ADS instance, password and external address resolution, creation,
 * first start, printing setup URLs, waiting for the instance to exit after browser setup, and a
 * final restart. It reads and writes Core state shared with the rest of the class, such as
 * ExternalIP and ShowInstanceURL.
 */
using InstanceManagerPlugin;
using ModuleShared;
using System.Net.Http;

namespace InstanceManagerCLI;

public partial class Core : IDisposable
{
    /// <summary>
    /// Returns a pair of nulls both when the file does not exist and when FileInfo throws, so
    /// callers cannot tell those cases apart; otherwise it returns the length in bytes and the UTC
    /// last-write time.
    /// </summary>
    internal static (long? size, DateTime? mtimeUtc) GetFileLengthAndWriteTime(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            return fi.Exists ? (fi.Length, fi.LastWriteTimeUtc) : (null, null);
        }
        catch { return (null, null); }
    }

    /// <summary>
    /// Resolves the instance by name and validates the requested stream. It then either flags a
    /// generic instance for a later update or upgrades the instance immediately, restoring the
    /// previous stream if that upgrade fails.
    /// </summary>
    public async Task<int> SwitchInstanceReleaseStream(string InstanceName, string ReleaseStream, bool Force)
    {
        AMPInstanceBase? Instance = GetInstance(InstanceName, false);
        if (Instance == null)
        {
            Log.Error($"No such instance matching name: '{InstanceName}'");
            return ReturnCodes.NO_SUCH_INSTANCE;
        }

        // "dev" is accepted as a shorthand and rewritten before parsing, so "dev", "DEV" and
        // "development" all resolve to the same stream.
        if (ReleaseStream.Equals("dev", StringComparison.InvariantCultureIgnoreCase))
        {
            ReleaseStream = "development";
        }

        // TryParse is case-insensitive, so names match regardless of capitalisation; anything that
        // does not parse falls through to the error branch at the end.
        if (System.Enum.TryParse(ReleaseStream, true, out AMPReleaseStreams Stream))
        {
            // Streams are compared by their underlying enum values, with a lower value treated as
            // a slower tier. A downgrade is refused unless Force is true, and the printed hint
            // echoes the stream name after the "dev" rewrite.
            if (Stream < Instance.ReleaseStream && !Force)
            {
                Log.Error("An instance should not normally be switched to a slower-tier release stream than it is currently on.");
                Log.Info($"If you want to do this anyway, run: ampinstmgr switch {InstanceName} {ReleaseStream} true");
                return ReturnCodes.ERROR;
            }

            // Checked after the downgrade test, so asking for the current stream succeeds without
            // touching the instance even when Force is false.
            if (Stream == Instance.ReleaseStream)
            {
                Log.Info($"This instance is already on the {Stream} release stream.");
                return ReturnCodes.SUCCESS;
            }
            // Generic instances are not upgraded here: the stream is recorded and the must-update
            // flag is set, so the change only takes effect when the instance is next started.
            if (Instance.Module == "GenericModule")
            {
                InstanceManager.SetInstanceReleaseStream(Instance.InstanceID, Stream);
                InstanceManager.SetInstanceMustUpdate(Instance.InstanceID);
                Log.Info($"Generic instance {Instance.InstanceName} is now on the {Stream} stream. It must be updated by ADS and will update automatically the next time it is started.");
            }
            else
            {
                // The previous stream is kept so it can be written back if the upgrade fails,
                // because the new stream is stored before the upgrade runs.
                AMPReleaseStreams OldStream = Instance.ReleaseStream;
                InstanceManager.SetInstanceReleaseStream(Instance.InstanceID, Stream);
                Log.Info($"Switching {Instance.InstanceName} to the {Stream} release stream...");
                ActionResult result = await InstanceManager.UpgradeInstance(Instance.InstanceID, true);
                if (!result.Status)
                {
                    // Only the stream setting reverts here; nothing else done by the failed
                    // upgrade is undone.
                    InstanceManager.SetInstanceReleaseStream(Instance.InstanceID, OldStream);
                    Log.Error($"Stream switch failed: {result.Reason}");
                    Log.Info($"{Instance.InstanceName} has been left on the {OldStream} stream.");
                    return ReturnCodes.ERROR;
                }
            }
        }
        else
        {
            Log.Error($"{ReleaseStream} is not a valid release stream name.");
            return ReturnCodes.ERROR;
        }
        return ReturnCodes.SUCCESS;
    }

    #region Installation Procedures
    /// <summary>
    /// Returns ReturnCodes.MAY_NOT_MODIFY, the plain value 1 for a missing password,
    /// ReturnCodes.ERROR, or the code from StartInstance.
    /// </summary>
    public async Task<int> QuickStart(string Password, string IPBinding, int Port, Dictionary<string, string> ProvisionSettings, string Username = "admin")
    {
        if (!MayPerformModifications())
        {
            return ReturnCodes.MAY_NOT_MODIFY;
        }

        using CancellationTokenSource quickStartCancellation = new CancellationTokenSource();

        // The first CTRL+C is swallowed so that a user copying the setup URL does not abort setup.
        // The handler then unsubscribes itself, so a second CTRL+C terminates normally. It also
        // cancels the token, which only cuts short the pause before waiting for exit.
        void Console_CancelKeyPress(object? sender, ConsoleCancelEventArgs e)
        {
            e.Cancel = true;
            quickStartCancellation.Cancel();
            Log.Info("-----------------------------------------------------------");
            Log.Info(" OOPS! Did you mean to hit CTRL+C and termiate this setup?");
            Log.Info("   Or did you want to hit CTRL+INSERT to copy the URL?");
            Log.Info("      Pressing CTRL+C a second time will terminate.");
            Log.Info("-----------------------------------------------------------");
            Console.CancelKeyPress -= Console_CancelKeyPress;
        }

        // Subscribed before any other work, so CTRL+C during password resolution, creation or the
        // wait is intercepted once for the whole run.
        Console.CancelKeyPress += Console_CancelKeyPress;

        // If a suitable ADS instance already exists, pull that up instead
        AMPInstanceBase? ExistingADSModule = InstanceManager.Instances.FirstOrDefault(i => i.Module == "ADS");

        // Any instance whose module is ADS counts, whatever its name. In that case the supplied
        // password, address and provisioning settings are ignored, and that instance is simply
        // started.
        if (ExistingADSModule != null)
        {
            Log.Info("An ADS instance has already been created! Starting that instead of re-running quickstart...");
            return await StartInstance(ExistingADSModule.InstanceName);
        }

        // Password precedence: an explicit argument wins, then the first line of the file named by
        // AMP_ADMIN_PASSWORD_FILE, then AMP_ADMIN_PASSWORD itself.
        if (string.IsNullOrEmpty(Password))
        {
            string? PasswordFile = Environment.GetEnvironmentVariable("AMP_ADMIN_PASSWORD_FILE");
            if (!string.IsNullOrWhiteSpace(PasswordFile))
            {
                try
                {
                    string[] PasswordLines = await File.ReadAllLinesAsync(PasswordFile);
                    // Only the first line is used, trimmed. An empty file yields null, which skips
                    // decoding and ends in the missing-password error below.
                    Password = PasswordLines.FirstOrDefault()?.Trim()!;
                }
                catch (Exception ex)
                {
                    Log.Error($"Could not read the password from '{PasswordFile}': {ex.Message}");
                    return ReturnCodes.ERROR;
                }
            }
            else
            {
                Password = Environment.GetEnvironmentVariable("AMP_ADMIN_PASSWORD")!;
            }

            // Both variables are removed from this process's environment once read, so processes
            // started later by this process do not inherit them.
            Environment.SetEnvironmentVariable("AMP_ADMIN_PASSWORD", null);
            Environment.SetEnvironmentVariable("AMP_ADMIN_PASSWORD_FILE", null);
            if (Password != null)
            {
                // Only environment-sourced values pass through DecodeBase64Arg; a password given
                // as an argument is used as is.
                Password = DecodeBase64Arg(Password);
            }
        }

        // Also catches a password file whose first line is blank after trimming.
        if (string.IsNullOrEmpty(Password))
        {
            Log.Error("No password was specified. Supply one as an argument, or set AMP_ADMIN_PASSWORD_FILE or AMP_ADMIN_PASSWORD.");
            return 1;
        }

        // The lookup runs only when ExternalIP is not already set and is limited to five seconds.
        // Any failure, including a timeout, falls back to the loopback address.
        if (string.IsNullOrWhiteSpace(ExternalIP))
        {
            using (HttpClient Client = new HttpClient())
            {
                try
                {
                    Client.Timeout = TimeSpan.FromSeconds(5);
                    Log.Info("Resolving external IP...");
                    string ResolvedIP = await Client.GetStringAsync("https://api.ipify.org/");
                    ExternalIP = ResolvedIP.Trim();
                    Log.Info($"External IP: {ExternalIP}");
                }
                catch
                {
                    ExternalIP = "127.0.0.1";
                }
            }
        }

        try
        {
            // The instance is always named ADS01 and managed in proxy mode. It runs as a daemon
            // only on Windows, while the path, container and shared options come from Core state.
            LocalAMPInstance NewInstance = new LocalAMPInstance
            {
                Module = "ADS",
                InstanceName = "ADS01",
                FriendlyName = "AMP Application Deployment Service",
                IP = IPBinding,
                Port = Port,
                Path = CustomCreatePath,
                DeploymentArgs = ProvisionSettings,
                IsContainerInstance = CreateContainer,
                ProvisionUsername = Username,
                ProvisionPassword = Password,
                ManagementMode = ManagementModes.Proxy,
                DaemonAutostart = true,
                AutoConfigure = true,
                IsSharedInstance = CreateAsShared,
                Daemon = System.OperatingSystem.IsWindows()
            };

            string AuthServerURL = IPBinding == "0.0.0.0" || IPBinding == "127.0.0.1" ? $"http://localhost:{Port}" : $"http://{IPBinding}:{Port}";
            // Dictionary.Add throws if the caller already supplied either key; that exception
            // reaches the outer catch, and the run ends with ReturnCodes.ERROR.
            ProvisionSettings.Add("ADSModule.Defaults.DefaultAuthServerURL", AuthServerURL);
            ProvisionSettings.Add("Core.AMP.MapAllPluginStores", "True");

            try
            {
                var Result = await InstanceManager.CreateInstance(NewInstance, PostCreateAppActions.None, null, SkipCache);
                Log.Info(Result.Status ? "Instance created successfully!" : "Instance creation failed. Reason: \"" + Result.Reason + "\"");

                // A false status and a thrown exception both end the run with ReturnCodes.ERROR,
                // after logging the reason or the exception.
                if (!Result.Status)
                {
                    return ReturnCodes.ERROR;
                }
            }
            catch (Exception e)
            {
                Log.Info("Instance creation failed.");
                Log.WriteException(e);
                return ReturnCodes.ERROR;
            }

            ShowInstanceURL = false;
            // The first start launches the new instance so the user can complete setup in the
            // browser. A non-zero code from it is returned immediately, before any URL is printed.
            int ResultCode = await StartInstance(NewInstance.InstanceName);
            string InternalIP = GetPreferredInternalIP().ToString();

            if (ResultCode != 0)
            {
                return ResultCode;
            }

            string InternalURL = string.Concat("http://", InternalIP, ":", NewInstance.Port.ToString());
            string ExternalURL = string.Concat("http://", ExternalIP, ":", NewInstance.Port.ToString());
            // Setting ExternalHost replaces the external URL with https and the host alone, with
            // no port; otherwise both URLs use plain http and the instance port.
            if (!string.IsNullOrWhiteSpace(ExternalHost))
            {
                ExternalURL = string.Concat("https://", ExternalHost);
            }

            // Client convenience: some systems can just do this, attempt to allow it
            if (System.OperatingSystem.IsWindows())
            {
                try
                {
                    // On Windows the URL is handed to the shell, and any failure is ignored. This
                    // branch prints no URLs or copy warning; those appear only on other systems.
                    _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo() { FileName = InternalURL, UseShellExecute = true });
                }
                catch
                {
                }
            }
            else
            {
                // check for xdg-open on ?nix
                if (Environment.GetEnvironmentVariable("DISPLAY") != null)
                {
                    string? openUtility = ModuleShared.Utilities.GetEnvPathContaining("xdg-open");
                    // xdg-open runs only when DISPLAY is set and the utility is found; its process
                    // is not awaited.
                    if (openUtility != null)
                    {
                        _ = System.Diagnostics.Process.Start(openUtility, InternalURL);
                    }
                }

                Log.Info("## Please browse to the instance to complete first-time setup. ##");

                // Both URLs are listed only when no external host is set and the two URLs differ.
                // Otherwise only the external URL is shown, with a QR code when qrencode is
                // available.
                if (string.IsNullOrWhiteSpace(ExternalHost) && InternalURL != ExternalURL)
                {
                    string termUrlInternal = ModuleShared.Utilities.TerminalURL(InternalURL, null);
                    string termUrlExternal = ModuleShared.Utilities.TerminalURL(ExternalURL, null);
                    Log.Info($"Please visit {termUrlInternal} (internal IP) or {termUrlExternal} (external IP) to continue setup.");
                }
                else
                {
                    string termUrlExternal = ModuleShared.Utilities.TerminalURL(ExternalURL, null);
                    Log.Info($"Please visit {termUrlExternal} to continue setup.");
                    Log.Info("Or optionally, scan the below QR code to set up from a mobile device.");
                    string? qrencodePath = null;
                    // If qrencode is not found, the QR code is skipped without a message.
                    if (ModuleShared.Utilities.TryGetEnvPath("qrencode", out qrencodePath))
                    {
                        string QRCode = await ModuleShared.Utilities.GetUtilityOutputAsync(qrencodePath, "-t UTF8 -m 2 \"" + ExternalURL + "\"");
                        Console.WriteLine(QRCode);
                    }
                }
                Log.Warning("-- Careful! Don't press CTRL+C to copy, that will abort the setup. Use Ctrl+Insert instead. --");
            }

            // Only the exact value "1" enables this mode, which returns the first start's code
            // without waiting or restarting.
            if (Environment.GetEnvironmentVariable("AMP_QUICK_NONINTERACTIVE") == "1")
            {
                Log.Info($"Setup is available at {ModuleShared.Utilities.TerminalURL(ExternalURL, null)}");
                Log.Info("Running non-interactively, so not waiting for first-time setup to be completed.");
                Log.Info("All done!");
                return ResultCode;
            }

            Log.Info("Waiting for user to complete first-time setup in browser...");
            // The 5-second pause happens before waiting for the instance to exit. It is the only
            // step that observes cancellation, because the exit wait receives a default token; a
            // cancelled pause just ends early.
            try
            {
                await Task.Delay(5000, quickStartCancellation.Token);
            }
            catch (OperationCanceledException) { }
            // The wait's result only decides whether warnings are printed; the restart below
            // happens either way.
            ActionResult WaitResult = await InstanceManager.WaitForInstanceToExit(NewInstance, default);
            if (!WaitResult.Status)
            {
                Log.Warning("Couldn't wait for instance, you will need to restart manually ADS after configuring it.");
                Log.Warning(WaitResult.Reason);
            }

            Log.Info("Restarting ADS...");
            // The code finally returned comes from this restart, not from the first start.
            ResultCode = await StartInstance(NewInstance.InstanceName);

            Log.Info("All done!");

            return ResultCode;
        }
        catch (Exception e)
        {
            // Catches failures outside the inner creation block, such as the dictionary additions,
            // the start calls or the URL handling, and logs the message and stack trace before
            // returning ReturnCodes.ERROR.
            Log.Error(e.Message);
            Log.Error("Instance creation failed.");
            Log.Error(e.StackTrace);
            return ReturnCodes.ERROR;
        }
    }
}
#endregion
