/*
 * Console tasks that create, upgrade, validate and boot-start local AMP instances, plus
 * certificate conversion and the handoff used after an instance process exits. CreateInstance runs
 * a chain of checks (modification rights, key format, IP, port, container runtime, network
 * reachability, licence lookup) before it builds a LocalAMPInstance and passes it to the shared
 * InstanceManager. While the creation runs, an event handler logs each stage. The upgrade tasks
 * all go through UpgradeInstance, and UpgradeAll and UpgradeAllParallel call it per instance after
 * stopping the running ones. UpgradeWaiting waits for a process to exit, reads an exit code file
 * from the instance directory and lets ApplyExitCodeAction upgrade or start the instance. The
 * Core-level SkipCache flag is read by creation and upgrades and is cleared after each upgrade
 * attempt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CubeCoders.LicencingClient;
using InstanceManagerPlugin;
using ModuleShared;

namespace InstanceManagerCLI
{
    public partial class Core
    {
        /// <summary>
        /// Every failed check logs and returns before anything is created. The checks up to the
        /// licence lookup share one try, so any exception there aborts with a retry hint. The path,
        /// container, shared and cache options come from Core-level flags (CustomCreatePath,
        /// CreateContainer, CreateAsShared, SkipCache), not from parameters.
        /// </summary>
        [ConsoleTask(
            "DEPRECATION NOTICE: This is being removed in favor of the API. Create a new standalone AMP instance",
            "Example: CreateInstance Minecraft MyMinecraftInstance1 0.0.0.0 8080 AMPLICENCEKEYGOESHERE Password123 +MinecraftModule.Minecraft.PortNumber 25567 +MinecraftModule.Limits.MaxPlayers 10 +MinecraftModule.Java.MaxHeapSizeMB 2048",
            "c")]
        private async Task CreateInstance(
            [Description("See ShowModuleList for a list of available modules")]
            string Module,
            [Description("The unique identifier - must be alphanumeric and start with a letter")]
            string InstanceName,
            [DefaultValue("0.0.0.0")]
            string IPBinding,
            [DefaultValue(8080)]
            int PortNumber,
            string LicenceKey,
            [DefaultValue("admin")]
            string AdminUsername,
            [PasswordPropertyText]
            [ConfirmValue]
            string AdminPassword,
            [Description("Takes the format of +key value +key2 value2 using arguments specified by ShowProvisionReqs of the specified module")]
            Dictionary<string, string> ProvisionSettings
        )
        {
            // A false result ends the task here, before any validation or deprecation warning.
            if (!MayPerformModifications())
            {
                return;
            }

            try
            {
                Log.Warning("DEPRECATION NOTICE: This command is being removed in favor of the API. Please use the API to create new instances going forward.");

                // Modules other than ADS need a key that parses as a GUID. For ADS, a failed parse
                // does not stop the task at this check.
                if (!Guid.TryParse(LicenceKey, out Guid Licence) && Module != "ADS")
                {
                    Log.Error($"{LicenceKey} is not a valid licence key.");
                    return;
                }

                if (!IPAddress.TryParse(IPBinding, out IPAddress IPAddr))
                {
                    Log.Error($"{IPBinding} is not a valid IP address.");
                    return;
                }

                // Ports below 1024 are refused only on Linux without admin rights. Example: port
                // 80 as a normal Linux user stops here, port 8080 does not, and as root either
                // passes.
                if (PortNumber < 1024 && OperatingSystem.IsLinux() && !RunningWithAdminRights)
                {
                    Log.Error("Ports lower than 1024 may not be used, as these require root permissions on Linux systems.");
                    return;
                }

                // This warning is advisory only; creation continues without a container.
                if (RunningWithAdminRights && !CreateContainer)
                {
                    Log.Warning("Instance will be created under its own system user. Ideally you should use the --docker flag to create the instance in a container.");
                }

                // Container creation needs only one of the two runtimes on the PATH.
                if (CreateContainer &&
                    string.IsNullOrEmpty(Utilities.GetEnvPathExecutable("docker")) &&
                    string.IsNullOrEmpty(Utilities.GetEnvPathExecutable("podman")))
                {
                    Log.Error("Podman or Docker is not installed. It must be installed and running to create container instances.");
                    return;
                }

                IPAddress LicenceCheckIP = IPAddress.IsLoopback(IPAddr) ? IPAddress.Any : IPAddr;

                if (!SkipNetTest)
                {
                    // Sends one ping from the chosen source address, using -n/-S on Windows and
                    // -c/-I elsewhere. Any non-zero exit code from the utility aborts creation.
                    string pingOptions = OperatingSystem.IsWindows() ? $"-n 1 -S {LicenceCheckIP} google.com" : $"-c 1 -I {LicenceCheckIP} google.com";
                    string pingPath = OperatingSystem.IsWindows() ? "ping.exe" : "ping";

                    Log.Info("Testing internet connection...");

                    if (await Utilities.RunUtilityAsync(pingPath, pingOptions, Environment.CurrentDirectory, null, true) != 0)
                    {
                        Log.Error($"The specified IP binding address ({IPBinding}) does not have a functioning internet connection (couldn't ping google.com) - please check the network settings for this address and try again.");
                        return;
                    }
                }

                Log.Info("Checking licence key...");
                Licencing LicenceManager = new Licencing(null, LicenceCheckIP);
                Licencing.LicenceInfo info = await LicenceManager.GetLicenceInfo(Licence.ToString());

                // A null lookup result means the key is unknown. It is logged at info level, not
                // as an error, and creation stops.
                if (info == null)
                {
                    Log.Info("This licence key does not exist.");
                    return;
                }
                string LicenceType = info.ProductName + " " + info.GradeName;
                Log.Info($"Licence Type:  {LicenceType}");
                Log.Info($"Current Usage: {info.Usage}");
              

                // The licence grade can override the requested module. An MCMAProGrade licence
                // forces the first named module, and requesting that module with any other grade
                // switches to the second. The instance below is built with the changed Module
                // value.
                if (info.Grade.Equals(MCMAProGrade) && Module != "McMyAdmin")
                {
                    Log.Notice("McMyAdmin 2 Pro licences may only create McMyAdmin instances. Automatically switching to 'McMyAdmin' module...");
                    Module = "McMyAdmin";
                }
                else if (!info.Grade.Equals(MCMAProGrade) && Module == "McMyAdmin")
                {
                    Log.Notice("'McMyAdmin' module type is for use with McMyAdmin 2 Pro licences. Automatically switching to 'Minecraft' module...");
                    Module = "Minecraft";
                }

                // Either enterprise grade sets InstanceManager.VerifySecurity before creation, so
                // the CreateInstance call below runs with that setting.
                if (info.Grade.Equals(MCMAEnterpriseGrade) || info.Grade.Equals(AMPEnterpriseGrade))
                {
                    InstanceManager.VerifySecurity = true;
                    Log.Notice("Enterprise Licence in use. Environment security requirements are in effect.");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the checks, including the ping and the licence lookup, ends
                // the task after the message, exception and stack trace are logged.
                Log.Error($"Create aborted. Unable to verify licence details: {ex.Message}");
                Log.WriteException(ex);
                Log.Error(ex.StackTrace);

                Log.Error("Please wait a moment and try again.");
                return;
            }

            // The raw key string, not the parsed GUID, is stored as ProvisionLicence. FriendlyName
            // starts out equal to InstanceName.
            LocalAMPInstance NewInstance = new LocalAMPInstance
            {
                Module = Module,
                InstanceName = InstanceName,
                FriendlyName = InstanceName,
                IP = IPBinding,
                Port = PortNumber,
                Path = CustomCreatePath,
                ProvisionLicence = LicenceKey,
                ProvisionUsername = AdminUsername,
                ProvisionPassword = AdminPassword,
                DeploymentArgs = ProvisionSettings,
                IsContainerInstance = CreateContainer,
                ManagementMode = ManagementModes.Self,
                ReleaseStream = InstanceManager.DefaultReleaseStream,
                IsSharedInstance = CreateAsShared
            };

            // The handler is attached to the shared event only for this call. Both the early
            // return and the normal end detach it, so a later creation in the same process does
            // not log each stage twice.
            InstanceManager.CreateInstanceStateChanged += IM_CreateInstanceStateChanged;


            // The ADS instance's version is the reference for the template minimum. Version's
            // less-than operator treats a null left side as lower, so with no ADS instance any set
            // minimum fails. Example: a minimum of "2.5.0" against ADS 2.4.9 aborts, while 2.5.0
            // proceeds.
            Version ampVersion = InstanceManager.Instances.FirstOrDefault(i => i.Module == "ADS")?.AMPVersion;
            if (NewInstance.Module == "GenericModule" && NewInstance.MatchVersion && !string.IsNullOrWhiteSpace(ProvisionSettings.ValueOrDefault("GenericModule.Meta.MinAMPVersion")) && ampVersion < new Version(ProvisionSettings.ValueOrDefault("GenericModule.Meta.MinAMPVersion")))
            { 
                Log.Error($"The instance version {ampVersion} is lower than the minimum version of {ProvisionSettings.ValueOrDefault("GenericModule.Meta.MinAMPVersion")} for this template");
                InstanceManager.CreateInstanceStateChanged -= IM_CreateInstanceStateChanged;
                return;
            }

            Log.Info($"Creating Instance: '{InstanceName}'");
            // Both catch branches only log, so the task returns normally even when creation fails.
            try
            {
                ActionResult result = await InstanceManager.CreateInstance(NewInstance, skipCache: SkipCache);
                Log.Info(result.Status ? "Instance created successfully!" : "Instance creation failed. " + result.Reason);
            }
            catch (AggregateException ex)
            {
                // The inner exceptions go straight to the console before the summary lines are
                // logged.
                foreach (Exception inner in ex.InnerExceptions)
                {
                    Console.WriteLine(inner.Message);
                }

                Log.Error("Instance creation failed.");
                Log.Error(ex.StackTrace);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                Log.Error("Instance creation failed.");
                Log.Error(ex.StackTrace);
            }

            InstanceManager.CreateInstanceStateChanged -= IM_CreateInstanceStateChanged;
        }

        /// <summary>
        /// Turns a creation stage into the text shown for each step. Any stage not listed here
        /// falls back to "Please Wait...".
        /// </summary>
        private static string GetDescriptionForStage(CreateInstanceStage stage)
        {
            switch (stage)
            {
                case CreateInstanceStage.BuildingEnvironment:
                    return $"Creating Environment";
                case CreateInstanceStage.Configuring:
                    return "Configuring AMP";
                case CreateInstanceStage.InstallingService:
                    return "Installing Service";
                case CreateInstanceStage.DownloadingAMP:
                    return "Downloading AMP";
                case CreateInstanceStage.Failed:
                    return "Failed";
                case CreateInstanceStage.Finished:
                    return "Finished";
                case CreateInstanceStage.Starting:
                    return "Starting AMP";
                case CreateInstanceStage.Unpacking:
                    return "Unpacking";
                case CreateInstanceStage.VerifyConfiguration:
                    return "Verifying Configuration";
                default:
                    return "Please Wait...";
            }
        }

        private void IM_CreateInstanceStateChanged(object sender, CreateInstanceStateChangedEventArgs e)
        {
            // Logs the stage being entered (NextStage), not the one just finished.
            Log.Info($"Performing Step: {GetDescriptionForStage(e.NextStage)}");
        }

        /// <summary>
        /// Instances in ADSCentral mode are refused. A running instance is stopped, reset and then
        /// started through InstanceManager, while a stopped one stays stopped after the reset.
        /// </summary>
        [ConsoleTask("Reset a standalone instances login details", "This will stop the instance if it is currently running", "e")]
        private async Task ResetLogin(
            string InstanceName,
            string Username,
            [PasswordPropertyText]
            [ConfirmValue]
            string Password
        )
        {
            AMPInstanceBase instance = GetInstance(InstanceName);

            if (instance == null)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return;
            }

            if (instance.ManagementMode == ManagementModes.ADSCentral)
            {
                Log.Error("This instance is managed by ADS and cannot have its login details reset.");
                return;
            }

            // The running state is captured before the stop, because afterwards Running no longer
            // shows whether a restart is needed.
            bool wasRunning = instance.Running;
            if (instance.Running)
            {
                Log.Info($"Stopping Instance: '{instance.InstanceName}'");
                await instance.Stop();
            }

            await InstanceManager.ResetInstanceLogin(instance.InstanceID, Username, Password);

            if (wasRunning)
            {
                await InstanceManager.StartInstance(instance.InstanceID);
            }
        }

        [ConsoleTask("Upgrade an existing AMP instance in-place", "", "u", "update")]
        private async Task<int> UpgradeInstance(
            string InstanceName,
            bool restartIfRunning = true)
        {
            // Only local instances can be upgraded here. A missing name or an instance of another
            // type returns NO_SUCH_INSTANCE.
            if (GetInstance(InstanceName) is not LocalAMPInstance instance)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return ReturnCodes.NO_SUCH_INSTANCE;
            }

            // Shared instances return SUCCESS without being upgraded, and so do generic ones. Only
            // a real upgrade attempt returns 0 or -1.
            if (instance.IsSharedInstance)
            {
                Log.Info($"{instance.InstanceName} is shared instance. Skipping...");
                return ReturnCodes.SUCCESS;
            }

            // Generic instances are only flagged here; the update itself happens on their next
            // start.
            if (instance.Module == "GenericModule")
            {
                Log.Info($"Generic instance {instance.InstanceName} must be updated by ADS. It will update automatically the next time it is started.");
                InstanceManager.SetInstanceMustUpdate(instance.InstanceID);
                return ReturnCodes.SUCCESS;
            }

            Log.Info($"Upgrading instance {instance.InstanceName}");

            // restartIfRunning is passed through unchanged. The UpgradeAll tasks pass false
            // because they have already stopped running instances themselves.
            var result = await InstanceManager.UpgradeInstance(instance.InstanceID, restartIfRunning, skipCache:SkipCache);

            if (result.Status)
            {
                Log.Info("Upgrade successful");
            }
            else
            {
                Log.Error($"Upgrade failed: {result.Reason}");
            }

            // SkipCache is cleared after each attempt, whether it succeeded or failed. In
            // UpgradeAll, only the first instance that gets this far sees the flag set. Shared and
            // generic instances return earlier and leave it unchanged.
            SkipCache = false;
            return result.Status ? 0 : -1;
        }

        /// <summary>
        /// Returns 0x1 when the lookup or the validation itself fails, 0xFF when validation ran and
        /// found problems, and 0x0 when every file passed. Example: 2 missing and 0 damaged files
        /// lists both with an "M:" prefix and returns 0xFF.
        /// </summary>
        [ConsoleTask("Check the integrity of an instances files", "", "")]
        private int ValidateInstance(
            string InstanceName)
        {
            if (GetInstance(InstanceName) is not LocalAMPInstance instance)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return 0x1;
            }

            if (instance.IsSharedInstance)
            {
                Log.Info($"{instance.InstanceName} is a shared instance and cannot be validated.");
                return 0x1;
            }

            // The two lists are read only after the status check below has passed.
            ActionResult result = InstanceManager.ValidateFiles(instance, out List<string> missingFiles, out List<string> damagedFiles);

            if (!result.Status)
            {
                Log.Error($"Unable to validate {InstanceName} - {result.Reason}");
                return 0x1;
            }

            Log.Info($"{missingFiles.Count} missing files, {damagedFiles.Count} damaged files.");

            if (missingFiles.Count > 0)
            {
                Log.Error("Missing Files:");
                missingFiles.ForEach(m => Log.Info($"M: {m}"));
            }

            if (damagedFiles.Count > 0)
            {
                Log.Error("Damaged Files:");
                damagedFiles.ForEach(d => Log.Info($"D: {d}"));
            }

            if (missingFiles.Count == 0 && damagedFiles.Count == 0)
            {
                Log.Info("All files passed OK!");
            }

            return missingFiles.Count == 0 && damagedFiles.Count == 0 ? 0x0 : 0xFF;
        }

        /// <summary>
        /// Builds fixed paths from DomainName: for a domain d it reads live/d/fullchain.pem and
        /// live/d/privkey.pem and writes certificates/d.pfx. It also passes d as the certificate
        /// name.
        /// </summary>
        [AdvancedTask]
        [ConsoleTask("Convert a LetsEncrypt keypair into a PFX certificate", "", "", "convle")]
        private async Task<int> ConvertLetsEncrypt(
            string DomainName,
            string OutputPassword)
        {
            string certFile = $"/etc/letsencrypt/live/{DomainName}/fullchain.pem";
            string keyFile = $"/etc/letsencrypt/live/{DomainName}/privkey.pem";
            string outputFile = $"/etc/caldanix/certificates/{DomainName}.pfx";

            try
            {
                // The output directory must exist before the conversion writes into it. Any
                // exception here or from the conversion is turned into ERROR without being logged.
                Directory.CreateDirectory(Path.GetDirectoryName(outputFile));

                return await ConvertCertificate(certFile, keyFile, DomainName, outputFile, OutputPassword);
            }
            catch
            {
                return ReturnCodes.ERROR;
            }
        }

        /// <summary>
        /// Checks for OpenSSL, then for both input files, runs a pkcs12 export and confirms the
        /// output file exists. A non-zero OpenSSL exit code is returned as is, so callers see
        /// OpenSSL's own code rather than ERROR.
        /// </summary>
        [AdvancedTask]
        [ConsoleTask("Convert a pem+key file pair into a PFX certifiate for AMP", "", "", "convcert")]
        private async Task<int> ConvertCertificate(
            string CertFile,
            string KeyFile,
            string CertificateName,
            string PfxOutputFile,
            [PasswordPropertyText]
            string OutputPassword)
        {
            // Whatever path the lookup returns must point at an existing file. A failed lookup
            // therefore ends at the check below, before the inputs are examined.
            string openSSLPath = Utilities.GetEnvPathContaining(OperatingSystem.IsWindows() ? "openssl.exe" : "openssl");

            if (!File.Exists(openSSLPath))
            {
                Log.Error("OpenSSL is not installed or could not be found. Unable to convert certificate.");
                return ReturnCodes.ERROR;
            }

            if (!File.Exists(CertFile))
            {
                Log.Error($"Specified pem file '{CertFile}' could not be found.");
                return ReturnCodes.ERROR;
            }

            if (!File.Exists(KeyFile))
            {
                Log.Error($"Specified key file '{KeyFile}' could not be found.");
                return ReturnCodes.ERROR;
            }

            // The paths and the password are wrapped in quotes, because the whole command is
            // passed to OpenSSL as a single argument string (split as a command line, not by a shell).
            string options = $"pkcs12 -export -in \"{CertFile}\" -inkey \"{KeyFile}\" -out \"{PfxOutputFile}\" -name \"{CertificateName}\" -passout {Utilities.QuoteArgument("pass:" + OutputPassword)}";

            // Success depends on OpenSSL's exit code; the file check below covers a zero exit that
            // produced no output file.
            int result = await Utilities.RunUtilityAsync(openSSLPath, options, Environment.CurrentDirectory, null, false);

            if (result != 0)
            {
                Log.Error($"OpenSSL command failed with code {result}.");
                return result;
            }

            if (!File.Exists(PfxOutputFile))
            {
                Log.Error($"OpenSSL completed, but {PfxOutputFile} could not be found.");
                return ReturnCodes.ERROR;
            }

            Log.Info($"Certificate converted OK, saved to {PfxOutputFile}");

            return ReturnCodes.SUCCESS;
        }

        /// <summary>
        /// With MainlineInstancesOnly false every instance is upgraded; with it true, only
        /// instances on the Mainline release stream are. Of the instances stopped at the start,
        /// only those whose module is ADS are started again. Other modules that were running stay
        /// stopped after this task.
        /// </summary>
        [ConsoleTask("Upgrade all AMP instances", "", "p", "updateall")]
        private async Task UpgradeAll(
            bool RestartRunningInstances = true,
            bool MainlineInstancesOnly = false)
        {
            // An empty instance list calls CheckIfUserIsMuppet and returns before any stop or
            // upgrade.
            if (!InstanceManager.Instances.Any())
            {
                CheckIfUserIsMuppet();
                Log.Info("There are no instances to update.");
                return;
            }

            // stop anything that's running
            var wasRunning = InstanceManager.Instances.Where(i => i.Running).ToList();
            // The running set is copied with ToList before anything stops. It still names these
            // instances after their Running state changes and drives the restart phase.
            foreach (AMPInstanceBase instance in wasRunning)
            {
                await instance.Stop();
            }

            // do the upgrades
            foreach (LocalAMPInstance instance in InstanceManager.Instances.Cast<LocalAMPInstance>().ToList())
            {
                // The condition comes down to !MainlineInstancesOnly or a Mainline stream. The
                // loop walks a copied list, not the live collection.
                if ((MainlineInstancesOnly && instance.ReleaseStream == AMPReleaseStreams.Mainline) || !MainlineInstancesOnly)
                    await UpgradeInstance(instance.InstanceName, false);
            }

            // start anything that was running
            if (RestartRunningInstances)
            {
                // Only instances that were running before the upgrades are considered, and only
                // ADS ones among them are started.
                foreach (AMPInstanceBase instance in wasRunning.Where(i => i.Module == "ADS"))
                {
                    await instance.Start();
                }
            }
        }

        /// <summary>
        /// Runs the same three phases as UpgradeAll, but each phase uses Parallel.ForEach. That
        /// call returns only after every body has returned, so the phases follow one another while
        /// items within a phase run concurrently. No LocalAMPInstance cast is made here;
        /// UpgradeInstance itself returns NO_SUCH_INSTANCE for non-local instances.
        /// </summary>
        [ConsoleTask("Upgrade all AMP instances (Experimental parallel version)", "", "", "")]
        [AdvancedTask]
        private async Task UpgradeAllParallel(
            bool RestartRunningInstances = true,
            bool MainlineInstancesOnly = false)
        {
            if (!InstanceManager.Instances.Any())
            {
                CheckIfUserIsMuppet();
                Log.Info("There are no instances to update.");
                return;
            }

            // stop anything that's running
            var wasRunning = InstanceManager.Instances.Where(i => i.Running).ToList();
            Parallel.ForEach(wasRunning, i =>
            {
                i.Stop().UnwrapTask();
            });

            // do the upgrades
            Parallel.ForEach(InstanceManager.Instances.Where(i => (i.ReleaseStream == AMPReleaseStreams.Mainline && MainlineInstancesOnly) || !MainlineInstancesOnly).ToList(), t =>
            {
                UpgradeInstance(t.InstanceName, false).UnwrapTask();
            });

            // start anything that was running
            if (RestartRunningInstances)
            {
                Parallel.ForEach(wasRunning.Where(i => i.Module == "ADS"), i =>
                {
                    i.Start().UnwrapTask();
                });
            }
        }

        /// <summary>
        /// Guarded by MayPerformModifications in the same way as CreateInstance. The flag is stored
        /// through InstanceManager by instance ID.
        /// </summary>
        [ConsoleTask("Set boot-time flag", "Change whether or not a given instance should start when used with 'StartBoot'", "x")]
        private void SetStartBoot(
            string InstanceName,
            bool StartOnBoot)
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

            string describeOp = StartOnBoot ? "will" : "will not";
            InstanceManager.SetInstanceAutostart(instance.InstanceID, StartOnBoot);

            Log.Info($"{instance.InstanceName} {describeOp} start on boot.");
        }

        /// <summary>
        /// Picks instances flagged DaemonAutostart. It keeps only ADS modules when ADSOnly is set
        /// and drops daemon instances when ExcludeServices is set. Example: ADSOnly true with
        /// ExcludeServices false starts every flagged ADS instance, daemon or not, one after
        /// another.
        /// </summary>
        [ConsoleTask("Start boot-time AMP instances.", "Starts AMP instances which have had the 'Start On Boot' flag enabled.", "b")]
        private async Task StartBoot(
            bool ADSOnly = false,
            bool ExcludeServices = false)
        {
            // The query is lazy, so Any and the loop each evaluate it against the current instance
            // collection.
            var runAtBooters = InstanceManager.Instances.Where(i => i.DaemonAutostart && (!ADSOnly || i.Module == "ADS") && (!ExcludeServices || !i.Daemon));

            if (!runAtBooters.Any())
            {
                Log.Info("No AMP instances are currently set to start automatically on boot.");
                return;
            }

            foreach (AMPInstanceBase instance in runAtBooters)
            {
                await instance.Start();
            }
        }

        [ConsoleTask("No longer used - retained so legacy scheduled tasks exit cleanly", "", "", "")]
        [AdvancedTask]
        private Task<bool> ProcessPendingTasks()
        {
            Log.Debug("ProcessPendingTasks is no longer used. AMP updates are applied via UpgradeWaiting handoffs.");
            return Task.FromResult(true);
        }

        /// <summary>
        /// Returns true when the caller may treat the pending action as handled. That covers an
        /// instance already running, a requested restart, an upgrade followed by a start, and any
        /// exit code not listed. Only a failed upgrade returns false, leaving the instance stopped.
        /// </summary>
        private async Task<bool> ApplyExitCodeAction(AMPInstanceBase i, int exitCode)
        {
            if (i.Running)
            {
                Log.Info($"Instance {i.InstanceName} is already running again - nothing to do.");
                return true;
            }

            switch (exitCode)
            {
                // Both codes request an upgrade followed by a start. The start happens only if the
                // upgrade reports success.
                case 0x90:
                case 0x92:
                    Log.Debug("Update requested.");
                    if ((await i.Upgrade()).Status)
                    {
                        Log.Info("Update successful, restarting instance...");
                        await i.Start();
                        return true;
                    }

                    Log.Error("Update failed, instance will not be restarted.");
                    return false;
                case 0x100:
                    Log.Debug("Restart requested.");
                    await i.Start();
                    return true;
            }

            return true;
        }

        /// <summary>
        /// Returns true when the process is gone and false only when the timeout expires first.
        /// GetProcessById throws ArgumentException when no process has that id, which counts as
        /// already exited. An InvalidOperationException during the wait is also treated as an exit.
        /// </summary>
        internal static async Task<bool> DefaultWaitForProcessExit(int pid, TimeSpan timeout)
        {
            Process process;
            try
            {
                process = Process.GetProcessById(pid);
            }
            catch (ArgumentException)
            {
                return true;
            }

            try
            {
                // The Process handle and the token source are both disposed on every path. The
                // source cancels itself once the timeout has passed, which makes WaitForExitAsync
                // throw OperationCanceledException.
                using (process)
                using (var cts = new System.Threading.CancellationTokenSource(timeout))
                {
                    try
                    {
                        await process.WaitForExitAsync(cts.Token);
                        return true;
                    }
                    catch (OperationCanceledException)
                    {
                        return false;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                return true;
            }
        }

        [ConsoleTask(
            "Wait for an AMP instance to exit, then apply its pending update or restart",
            "Used internally by AMP self-updates. Applies the instance's requested update/restart as soon as the given process exits.",
            "", "upgradewaiting")]
        [AdvancedTask]
        private async Task<int> UpgradeWaiting(
            string InstanceName,
            int WaitForPid)
        {
            // On other platforms the registration is null, and a using declaration skips disposal
            // for null.
            using var sighup = OperatingSystem.IsLinux()
                ? PosixSignalRegistration.Create(PosixSignal.SIGHUP, ctx =>
                {
                    // Swallow SIGHUP so a terminal close during the wait window doesn't kill us
                    // before we've had a chance to start the instance again.
                    ctx.Cancel = true;
                })
                : null;

            AMPInstanceBase instance = GetInstance(InstanceName, true);
            if (instance == null)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return 0x0A;
            }

            Log.Info($"Waiting for AMP process {WaitForPid} to exit...");
            // Waits at most two minutes. On timeout the instance is not touched and the exit code
            // file stays where it is.
            if (!await WaitForProcessExit(WaitForPid, TimeSpan.FromMinutes(2)))
            {
                Log.Error($"Process {WaitForPid} did not exit within 120 seconds. Instance {instance.InstanceName} was left as-is.");
                return ReturnCodes.ERROR;
            }

            await Task.Delay(2000);

            // The file lives in the instance's own directory under the name from UpdateHandoff. If
            // it is absent, the task treats that as no pending action.
            string exitCodeFile = Path.Combine(instance.Path, UpdateHandoff.LastExitCodeFileName);

            if (!File.Exists(exitCodeFile))
            {
                Log.Info($"No pending action found for instance {instance.InstanceName}.");
                return ReturnCodes.SUCCESS;
            }

            // int.TryParse accepts only an integer, optionally padded with whitespace. An
            // unreadable file is deleted so the same content is not parsed again.
            if (!int.TryParse(await File.ReadAllTextAsync(exitCodeFile), out int exitCode))
            {
                Log.Error($"Couldn't parse LastExitCode file for instance {instance.InstanceName}");

                try
                {
                    File.Delete(exitCodeFile);
                }
                catch
                {
                    // ignore - nothing useful to do if we can't clean this up
                }

                return ReturnCodes.ERROR;
            }

            // The file is deleted only once the action is handled. When ApplyExitCodeAction
            // returns false, the file is kept and the instance stays stopped.
            if (await ApplyExitCodeAction(instance, exitCode))
            {
                try
                {
                    File.Delete(exitCodeFile);
                }
                catch
                {
                    // ignore - the action succeeded, file just lingers
                }

                return ReturnCodes.SUCCESS;
            }

            Log.Error($"Instance {instance.InstanceName} has been left stopped. Run 'ampinstmgr upgrade {instance.InstanceName}' followed by 'ampinstmgr start {instance.InstanceName}' manually.");

            return ReturnCodes.ERROR;
        }
    }
}
