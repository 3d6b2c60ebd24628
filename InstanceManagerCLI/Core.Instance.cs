/*
 * Console commands that act on the AMP instances held by InstanceManager. They start, stop,
 * restart, view, open shells in, delete, detach, attach, deactivate, reactivate, suspend and
 * browse instances. Most commands first resolve a user-supplied name through GetInstance, which
 * tries the ID, then the exact name, then a case-insensitive prefix; when that returns null they
 * log an error and stop early. Commands that change the datastore or licence files call
 * MayPerformModifications first and return at once if it fails. LastLog and View share
 * GetLastLogFile to find the newest AMPLOG file. Commands that return an int mix ExitCode values
 * with ReturnCodes constants.
 */
using InstanceManagerPlugin;
using CubeCoders.LicencingClient;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net.Http;
using Attribute = System.Attribute;


namespace InstanceManagerCLI
{
    public partial class Core : IDisposable
    {
        /// <summary>
        /// Numeric exit codes returned, cast to int, by StartInstance, StopInstance,
        /// RestartInstance and DeleteInstance for their outcomes. Other outcomes in those methods
        /// come from ReturnCodes instead.
        /// </summary>
        public enum ExitCode
        {
            Success = 0,
            NoSuchInstance = 10,
            InstanceFailedToStart = 20,
            MissingDependency = 30,
        }

        /// <summary>
        /// Returns Success both after a successful start and when the instance is already running;
        /// in the second case no start is attempted.
        /// </summary>
        [ConsoleTask("Start an existing AMP instance", "", "s")]
        private async Task<int> StartInstance(string InstanceName)
        {
            // Null covers both "no match" and "more than one match", because GetInstance returns
            // null when a prefix is ambiguous.
            var instance = GetInstance(InstanceName);

            if (instance == null)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return (int)ExitCode.NoSuchInstance;
            }
            else if (instance.Running)
            {
                Log.Notice($"{instance.InstanceName} is already running.");
            }
            else
            {
                Log.Info($@"Starting Instance: '{instance.InstanceName}'");

                // A failed start returns InstanceFailedToStart and only points the user at
                // LastLog; startResult.Reason is not printed here.
                var startResult = await instance.Start();
                if (!startResult.Status)
                {
                    Log.Info($"This instance failed to start. Run 'ampinstmgr LastLog {instance.InstanceName}' to view it's most recent log.");
                    return (int)ExitCode.InstanceFailedToStart;
                }
                else
                {
                    // Force fetching this to try re-resolve any failed hosts
                    try {
                        // The resolved addresses are thrown away, and any exception is swallowed,
                        // so a lookup failure cannot turn an instance that has already started
                        // into a failed command.
                        await Dns.GetHostAddressesAsync(Dns.GetHostName());
                    }
                    catch { }

                    string URL = GetPreferredInternalIP().ToString();

                    if (instance.IP != "0.0.0.0" && instance.IP != "::")
                    {
                        URL = instance.IP;
                    }

                    if (ShowInstanceURL)
                    {
                        Log.Info($"You can browse to this instance at {(instance.IsHTTPS ? "https" : "http")}://{URL}:{instance.Port}/");
                    }

                    Log.Info($"Instance started in new session. Run 'ampinstmgr View {instance.InstanceName}' to view this instances live output.");
                }
            }

            return (int)ExitCode.Success;
        }


        /// <summary>
        /// Looks in the AMP_Logs folder under the instance path and returns the newest file whose
        /// name starts with AMPLOG. It logs a reason and returns null when the folder is missing or
        /// holds no such file, so callers only need to return on null.
        /// </summary>
        private FileInfo? GetLastLogFile(AMPInstanceBase instance)
        {
            var logsDir = new DirectoryInfo(Path.Combine(instance.Path, "AMP_Logs"));

            if (!logsDir.Exists)
            {
                Log.Info("The AMP_Logs directory for this instance does not exist.");
                return null;
            }

            // "Newest" means the latest CreationTime, not the last write. FirstOrDefault yields
            // null when no file matches the prefix.
            FileInfo latestLog = logsDir.EnumerateFiles()
                                        .Where(f => f.Name.StartsWith("AMPLOG"))
                                        .OrderByDescending(f => f.CreationTime)
                                        .FirstOrDefault();

            if (latestLog == null)
            {
                Log.Info("No logs could be found to view.");
                return null;
            }

            return latestLog;
        }

        [ConsoleTask("View the most recent log file for a given AMP instance", "", "")]
        private void LastLog(string InstanceName)
        {
            AMPInstanceBase instance = GetInstance(InstanceName);

            if (instance == null)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return;
            }

            FileInfo? latestLog = GetLastLogFile(instance);

            if (latestLog == null)
            {
                return;
            }

            // Outside Linux the editor stays notepad.exe. On Linux the EDITOR variable is used, or
            // less when it is unset, and it is resolved to a path through GetEnvPathContaining; a
            // null result means the program was not found.
            string EditorPath = "notepad.exe";

            if (OperatingSystem.IsLinux())
            {
                string Editor = Environment.GetEnvironmentVariable("EDITOR") ?? "less";
                EditorPath = ModuleShared.Utilities.GetEnvPathContaining(Editor);

                if (EditorPath == null)
                {
                    Log.Warning("No editor could be found to view the log.");
                    return;
                }
            }

            try
            {
                // The path is wrapped in quotes so a path with spaces reaches the editor as one
                // argument. Failure to launch the process is caught and logged rather than thrown.
                Process.Start(EditorPath, $"\"{latestLog.FullName}\"").WaitForExit();
            }
            catch (Exception ex)
            {
                Log.Warning($"Couldn't start the editor to view the log. {ex.Message}");
            }
        }

        [ConsoleTask("View the console of a running AMP instance", "", "")]
        private void View(string InstanceName, [Description("Attempts to view the instance even if it doesn't appear to be running.")] bool Force = false)
        {
            // The cast to LocalAMPInstance gives null for any instance that is not local, so such
            // instances are reported the same way as an unknown name.
            LocalAMPInstance instance = GetInstance(InstanceName) as LocalAMPInstance;

            if (instance == null)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return;
            }
            else if (!Force && !instance.Running)
            {
                Log.Notice($"{instance.InstanceName} is not running.");
                return;
            }

            if (OperatingSystem.IsLinux())
            {
                // Container instances attach to the container named AMP_ followed by the instance
                // name. podman is used when it is on the PATH, otherwise docker. --sig-proxy=false
                // stops the runtime from forwarding signals such as Ctrl+C to the container, so
                // leaving the viewer does not signal the instance.
                if (instance.IsContainerInstance == true)
                {
                    if (!string.IsNullOrEmpty(Utilities.GetEnvPathContaining("podman")))
                    {
                        Process.Start("podman", $"attach --sig-proxy=false AMP_{instance.InstanceName}").WaitForExit();
                    }
                    else
                    {
                        //Docker
                        Process.Start("docker", $"attach --sig-proxy=false AMP_{instance.InstanceName}").WaitForExit();
                    }
                }
                else if (InstanceManager.LinuxStartMode == LocalInstanceManager.InstanceStartMode.TmuxSession)
                {
                    // In tmux start mode the instance runs in a session named AMP_ followed by the
                    // instance name, and attaching shows its live console.
                    Process.Start("tmux", $"attach -t AMP_{instance.InstanceName}").WaitForExit();
                }
                else
                {
                    // Any other Linux start mode has no console to attach to, so the newest log is
                    // followed with tail -f instead.
                    FileInfo? latestLog = GetLastLogFile(instance);

                    if (latestLog == null)
                    {
                        return;
                    }

                    Process.Start("tail", $"-f \"{latestLog.FullName}\"").WaitForExit();
                }
            }
            else if (OperatingSystem.IsWindows())
            {
                FileInfo? latestLog = GetLastLogFile(instance);

                if (latestLog == null)
                {
                    return;
                }

                // tail -f alternative for Windows using PowerShell's Get-Content -Wait
                Process.Start("powershell.exe", $"-command \"Get-Content '{latestLog.FullName.Replace("'", "''")}' -Wait -ErrorAction SilentlyContinue\"").WaitForExit();
            }

            // Clears the screen once the attach or tail process exits. The early returns above
            // skip this step.
            Console.Clear();
        }

        [ConsoleTask("Open a shell at the specified instances datastore directory", "", "")]
        [AdvancedTask]
        private async Task Shell(string InstanceName)
        {
            LocalAMPInstance instance = GetInstance(InstanceName) as LocalAMPInstance;

            if (instance == null)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return;
            }

            if (OperatingSystem.IsLinux())
            {
                if (instance.IsContainerInstance == true && instance.Running)
                {
                    if (!string.IsNullOrEmpty(ModuleShared.Utilities.GetEnvPathContaining("podman")))
                    {
                        await ModuleShared.Utilities.RunUtilityAsync(ModuleShared.Utilities.GetEnvPathContaining("podman"), $"exec -t AMP_{instance.InstanceName} /bin/bash");
                    }
                    else //Docker
                    { 
                        await ModuleShared.Utilities.RunUtilityAsync(ModuleShared.Utilities.GetEnvPathContaining("docker"), $"exec -t AMP_{instance.InstanceName} /bin/bash");
                    }
                }
                else
                {
                    await ModuleShared.Utilities.RunUtilityAsync(ModuleShared.Utilities.UnixUtils.bash, "", instance.Path);
                }
            }
            else
            {
                await ModuleShared.Utilities.RunUtilityAsync("cmd.exe", "", instance.Path);
            }
        }

        [ConsoleTask("Stop a running AMP instance", "", "q")]
        private async Task<int> StopInstance(string InstanceName)
        {
            var instance = GetInstance(InstanceName);

            if (instance == null)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return (int)ExitCode.NoSuchInstance;
            }

            if (instance.Running)
            {
                Log.Info($@"Stopping Instance: '{instance.InstanceName}'");

                // Attempt to stop the instance
                bool StopResult = await instance.Stop();

                if (!StopResult)
                {
                    Log.Error($"{instance.InstanceName} did not stop.");
                    return ReturnCodes.ERROR;
                }
            }
            else
            {
                Log.Notice($"{instance.InstanceName} is already stopped.");
            }

            return ReturnCodes.SUCCESS;
        }

        [ConsoleTask("Restart a running AMP instance. If the instance is already stopped it will be started.", "", "r", "restart")]
        private async Task<int> RestartInstance(string InstanceName)
        {
            var instance = GetInstance(InstanceName);

            if (instance == null)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return (int)ExitCode.NoSuchInstance;
            }

            if (instance.Running)
            {
                Log.Info($@"Stopping Instance: '{instance.InstanceName}'");

                // Attempt to stop the instance
                bool StopResult = await instance.Stop();

                if (!StopResult)
                {
                    Log.Error($"{instance.InstanceName} did not stop, so it was not restarted.");
                    return ReturnCodes.ERROR;
                }
            }

            Log.Info($@"Starting Instance: '{instance.InstanceName}'");

            var StartResult = await instance.Start();
            if (!StartResult.Status)
            {
                Log.Error($"{instance.InstanceName} failed to start: {StartResult.Reason}");
                return ReturnCodes.ERROR;
            }

            return ReturnCodes.SUCCESS;
        }

        [ConsoleTask("Restart all AMP instances", "Retarts the specified instances, or all instances if none are specified.", "", "restartall")]
        private async Task RestartAllInstances([Description("A comma separated list of instances to restart.")] string Instances = "", Int32 Delay = 0)
        {
            // Only running instances are candidates, so naming a stopped instance reports it as
            // not existing. The Where is deferred, so Running is checked again each time the query
            // is enumerated, including in the foreach below.
            IEnumerable<AMPInstanceBase> ToRestart = InstanceManager.Instances.Where(i => i.Running);

            if (!string.IsNullOrWhiteSpace(Instances))
            {
                // Names are split on commas without trimming, so "a,b" matches both instances but
                // "a, b" looks for " b". Names are matched ignoring case.
                var instanceList = Instances.Split(',');

                if (instanceList.Length == 0)
                {
                    return;
                }

                var WrongInstanceNames = instanceList.Where(i => !ToRestart.Any(t => t.InstanceName.Equals(i, StringComparison.InvariantCultureIgnoreCase))).ToArray();

                if (WrongInstanceNames.Length > 0)
                {
                    Log.Error("The following specified instance names do not exist:");
                    Log.Error(string.Join(", ", WrongInstanceNames));
                    return;
                }

                // Narrows the running set to the named instances, ignoring case; the restart order
                // follows InstanceManager.Instances, not the order in the list.
                ToRestart = ToRestart.Where(t => instanceList.Contains(t.InstanceName, StringComparer.InvariantCultureIgnoreCase));
            }

            foreach (var instance in ToRestart)
            {
                await instance.Stop();
                await instance.Start();
                await Task.Delay(Delay);
            }
        }

        [ConsoleTask("Delete an existing AMP instance", "", "d")]
        private async Task<int> DeleteInstance(string InstanceName, bool SkipVerification = false)
        {
            if (!MayPerformModifications())
            {
                return (int)ExitCode.MissingDependency;
            }

            AMPInstanceBase instance = GetInstance(InstanceName, true);

            if (instance == null)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return (int)ExitCode.NoSuchInstance;
            }

            // Any other instance whose TargetID equals this instance's ID blocks deletion; the
            // instance itself is excluded in case it points at itself.
            var dependents = InstanceManager.Instances.Where(i => i.TargetID == instance.InstanceID).Except(new[] { instance }).Select(i => i.InstanceName);
            if (dependents.Any())
            {
                Log.Error($"This instance cannot be deleted because the following instances depend on it: {string.Join(",", dependents)}");
                return ReturnCodes.ERROR;
            }

            if (!SkipVerification)
            {
                Console.BackgroundColor = ConsoleColor.Red;
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("WARNING: This will permemently delete your " + instance.FriendlyName + " instance and all it's data!");
                Console.WriteLine("THIS OPERATION CANNOT BE UNDONE, TAKE A BACKUP!");
                Console.WriteLine("Enter the name of the instance you want to delete to confirm.");
                Console.WriteLine("Press CTRL+C to cancel.");

                Console.BackgroundColor = ConsoleColor.Black;
                Console.ForegroundColor = ConsoleColor.Gray;

                // The typed text must equal InstanceName exactly, with matching case, even when
                // the instance was found by ID. ReadLine returns null at end of input, which never
                // matches, so piped input without the name aborts.
                if (Console.ReadLine() != instance.InstanceName)
                {
                    Console.WriteLine("Confirmation text didn't match, aborting.");
                    return ReturnCodes.USER_CONFIRMATION_FAILED;
                }
            }

            // The instance is stopped before removal, but the result of Stop is not checked before
            // RemoveInstance runs.
            if (instance.Running)
            {
                Log.Info($@"Stopping Instance: '{instance.InstanceName}'");
                await instance.Stop();
            }

            Log.Info($@"Deleting Instance: '{instance.InstanceName}'");

            // A false result from RemoveInstance is reported as ERROR; the reason is expected to
            // have been logged by InstanceManager.
            if (!await InstanceManager.RemoveInstance(instance.InstanceID))
            {
                Log.Error($@"Failed to delete instance '{instance.InstanceName}'. See the log above for the reason.");
                return ReturnCodes.ERROR;
            }

            Log.Info("Instance deleted.");

            return ReturnCodes.SUCCESS;
        }

        [ConsoleTask("Detach an AMP instance", "Remove an AMP instance from the datastore without deleting it's on-disk contents")]
        [AdvancedTask]
        private async Task DetachInstance(string InstanceName)
        {
            if (!MayPerformModifications())
            {
                return;
            }

            AMPInstanceBase instance = GetInstance(InstanceName, true);

            if (instance == null)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return;
            }

            await InstanceManager.DetachInstance(instance.InstanceID);
        }

        [ConsoleTask("Deactivate an AMP instance", "Removes any licence files associated with this instance. This does not revoke the server-side activation, this is done automatically at a later time. The instance will need reactivating to be used again.")]
        [AdvancedTask]
        private void DeactivateInstance(string InstanceName)
        {
            if (!MayPerformModifications())
            {
                return;
            }

            AMPInstanceBase instance = GetInstance(InstanceName);

            if (instance == null)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return;
            }

            string[] LicsToRemove = new[] { "AMP", "McMyAdmin" };

            string licsPath = Path.Combine(instance.Path, "Licences");

            foreach (var licsDir in LicsToRemove.Select(l => new DirectoryInfo(Path.Combine(licsPath, l))).Where(i => i.Exists))
            {
                foreach (var file in licsDir.GetFiles("*.lic"))
                {
                    try
                    {
                        // A delete error is swallowed for each file on its own, so one file that
                        // cannot be removed does not stop the rest.
                        file.Delete();
                    }
                    catch
                    { }
                }
            }
        }

        [ConsoleTask("Reactivate all instances", "", "", "reactivateall")]
        [AdvancedTask]
        private async Task ReactivateAll(string LicenceKey)
        {
            // Every instance except those whose Module is "ADS" is reactivated in turn. The names
            // are copied into a list first, so the loop runs over a fixed set while
            // ReactivateInstance reconfigures instances.
            foreach (var instance in InstanceManager.Instances.Where(i => i.Module != "ADS").Select(i => i.InstanceName).ToList())
            {
                await ReactivateInstance(instance, LicenceKey);
            }
        }

        [ConsoleTask]
        [AdvancedTask]
        private async Task GetLicenceInfo(string LicenceKey)
        {
            Guid licenceGuid;

            // The key must parse as a GUID. The parsed value is sent in its ToString form,
            // lowercase with hyphens, so a braced or uppercase key is sent in that form.
            if (!Guid.TryParse(LicenceKey, out licenceGuid))
            {
                Log.Error($"{LicenceKey} is not a valid licence key.");
                return;
            }

            Log.Info("Checking licence key...");
            CubeCoders.LicencingClient.Licencing.LicenceInfo? LicenceInfo = await new Licencing(externalIP: IPAddress.Any).GetLicenceInfo(licenceGuid.ToString()).ConfigureAwait(false);

            // A null LicenceInfo is read as the key not existing on the licensing service.
            if (LicenceInfo == null)
            {
                Log.Info("This licence key does not exist.");
                return;
            }

            string LicenceType = $"{LicenceInfo.ProductName} {LicenceInfo.GradeName}";
            Log.Info($"Licence Type:  {LicenceType}");
            Log.Info($"Current Usage: {LicenceInfo.Usage}");
        }

        [ConsoleTask("Reactivate an AMP Instance")]
        [AdvancedTask]
        private async Task ReactivateInstance(string InstanceName, string LicenceKey)
        {
            var instance = GetInstance(InstanceName);

            if (instance == null)
            {
                Log.Error($@"No such instance matching name: '{InstanceName}'");
                return;
            }

            Guid licenceGuid;

            if (!Guid.TryParse(LicenceKey.Trim(), out licenceGuid))
            {
                Log.Error($"{LicenceKey} is not a valid licence key.");
                return;
            }

            Log.Info("Checking licence key...");

            IPAddress ipAddress = IPAddress.Parse(instance.IP);
            IPAddress? useBindIP = ipAddress.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ipAddress) ? ipAddress : IPAddress.Any;

            CubeCoders.LicencingClient.Licencing.LicenceInfo? LicenceInfo = await new Licencing(externalIP: useBindIP).GetLicenceInfo(licenceGuid.ToString()).ConfigureAwait(false);

            if (LicenceInfo == null)
            {
                Log.Info("This licence key does not exist.");
                return;
            }

            string LicenceType = $"{LicenceInfo.ProductName} {LicenceInfo.GradeName}";
            Log.Info($"Licence Type:  {LicenceType}");
            Log.Info($"Current Usage: {LicenceInfo.Usage}");

            // Set the new value for ProvisionLicence
            instance.ProvisionLicence = LicenceKey;

            Log.Info($"Reactivating instance {InstanceName}...");
            // Stops on the first success or after five failed attempts in a row, with no pause
            // between tries. The retry message is printed after failures one to four, with the
            // count of failures so far.
            int attempts = 0;
            do
            {
                ActionResult result = await InstanceManager.ReconfigureInstance(instance).ConfigureAwait(false);

                if (result.Status)
                {
                    Log.Info($"Done.");
                    break;
                }
                else
                {
                    Log.Error($"Couldn't reconfigure the instance: {result.Reason}");
                    attempts++;

                    if (attempts < 5)
                    {
                        Log.Info($@"Retrying, attempt {attempts}\5...");
                    }
                }
            }
            while (attempts < 5);
        }

        [ConsoleTask("Repair Datastore", "Automatically attatches any missing instances from the datastore", "", "repair")]
        [AdvancedTask]
        private async Task<bool> RepairDatastore()
        {
            var dir = new DirectoryInfo(InstanceManager.GetInstanceStorePath());

            if (!dir.Exists)
            {
                Log.Error($"Expected instance directory {dir.FullName} does not exist.");
                return false;
            }

            var added = 0;
            foreach (var instance in dir.GetDirectories())
            {
                if (InstanceManager.Instances.Any(i => i.InstanceName == instance.Name))
                {
                    continue;
                }

                Log.Info($"Found unattached instance {instance.Name}, importing...");
                var result = await InstanceManager.AttachInstance(instance.FullName, null, "", true);
                Log.Info(result.Status ? "Success" : "Failed: " + result.Reason);

                if (result.Status)
                {
                    // Only successful attaches are counted, so the summary reports zero when every
                    // attach failed.
                    added++;
                }
            }

            Log.Info(added > 0 ? $"Successfully imported {added} instances." : "No instances to import.");

            return true;
        }

        [ConsoleTask("Attach an AMP instance", "Adds an on-disk AMP instance to the local datastore")]
        [AdvancedTask]
        private async Task AttachInstance([Description("The directory on disk containing the AMP instance, must contain a copy of AMPConfig.conf")] string InstancePath,
            [Description("The licence key to use for the instance (moved instances must be reactived)")] string LicenceKey = "",
            [Description("Whether or not to keep the existing instance ID, True if the instance was moved, False if it was copied")] bool KeepExistingID = false)
        {
            if (!MayPerformModifications())
            {
                return;
            }

            var dir = new DirectoryInfo(InstancePath);

            if (!dir.Exists)
            {
                Log.Error($"Directory does not exist: '{InstancePath}'.");
                return;
            }

            var confPath = Path.Combine(InstancePath, "AMPConfig.conf");
            if (!File.Exists(confPath))
            {
                Log.Error($"Directory does not contain an AMP config file (AMPConfig.conf)");
                return;
            }

            await InstanceManager.AttachInstance(InstancePath, null, LicenceKey, KeepExistingID);
        }

        [ConsoleTask("Suspend an AMP instance", "Makes the instance unavailable for use without deleting it.", "n")]
        [AdvancedTask]
        private async Task SuspendInstance(string InstanceName)
        {
            if (!MayPerformModifications())
            {
                return;
            }

            AMPInstanceBase instance = GetInstance(InstanceName);

            if (instance == null)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return;
            }

            await instance.Suspend();
        }

        [ConsoleTask("Un-suspend an AMP instance", "Resume a previously suspended instance, making it available for use again.", "v")]
        [AdvancedTask]
        private async Task UnsuspendInstance(string InstanceName)
        {
            if (!MayPerformModifications())
            {
                return;
            }

            AMPInstanceBase instance = GetInstance(InstanceName);

            if (instance == null)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return;
            }
            await instance.Unsuspend();
        }


        /// <summary>
        /// Tries three ways to match, in order: the string form of InstanceID, the exact name with
        /// matching case, then a case-insensitive name prefix unless RequireExactMatch is set. It
        /// returns an instance only when exactly one matches. With instances Minecraft01 and
        /// Minecraft02, "mine" matches both and gives null, while "minecraft01" fails the exact
        /// step but matches one by prefix.
        /// </summary>
        private AMPInstanceBase? GetInstance(string InstanceName, bool RequireExactMatch = false)
        {
            IEnumerable<AMPInstanceBase> MatchingInstances = InstanceManager.Instances.Where(i => i.InstanceID.ToString() == InstanceName);

            // Match by exact name
            if (!MatchingInstances.Any())
            {
                MatchingInstances = InstanceManager.Instances.Where(i => i.InstanceName == InstanceName);
            }

            // Match by prefix
            if (!MatchingInstances.Any() && !RequireExactMatch)
            {
                MatchingInstances = InstanceManager.Instances.Where(i => i.InstanceName.StartsWith(InstanceName, StringComparison.InvariantCultureIgnoreCase));
            }

            // Count matches
            if (!MatchingInstances.Any())
            {
                // No match at any stage runs CheckIfUserIsMuppet before returning null; callers
                // log the "no such instance" error themselves.
                CheckIfUserIsMuppet();
                return null;
            }

            if (MatchingInstances.Count() == 1)
            {
                return MatchingInstances.First();
            }
            else if (MatchingInstances.Count() > 1)
            {
                // More than one match logs this notice and falls through to return null, so
                // callers report it as "no such instance".
                Log.Info("Supplied instance name is ambiguous.");
            }
            
            return null;
        }

        [ConsoleTask("Browse to an instance", "Opens the specified instance in a web browser when run in a desktop environment", "", "browse")]
        private void BrowseInstance(string InstanceName)
        {
            AMPInstanceBase? instance = GetInstance(InstanceName);

            if (instance == null)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return;
            }

            // On Windows the URL is opened through the shell, which hands it to the default
            // browser.
            if (OperatingSystem.IsWindows())
            {
                Process.Start(new ProcessStartInfo()
                {
                    FileName = instance.URL,
                    UseShellExecute = true
                });

                return;
            }

            // Outside Windows a graphical session is required: DISPLAY must be set and xdg-open
            // must be on the PATH. The browser process is started without waiting for it to exit.
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                Log.Error($"No active display session to open browser.");
                return;
            }

            var XDGOpen = Utilities.GetEnvPathContaining("xdg-open");

            if (string.IsNullOrWhiteSpace(XDGOpen))
            {
                Log.Error($"xdg-open could not be found to open a browser.");
                return;
            }

            Process.Start(XDGOpen, instance.URL);
        }

    }
}
