/*
 * Manages the current user's local instances. The in-memory list is loaded from the JSON store
 * when the manager is built, and Save rewrites the store in full after every change to the list.
 * Creation and upgrade copy the instance program from a per-stream cache directory rather than
 * downloading it. Each change to an instance's settings is written both to its config file,
 * through WriteConfig, and to the store. CreateInstance reports its progress through
 * CreateInstanceStateChanged, ending in Finished or Failed.
 */
using ModuleShared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace InstanceManagerPlugin
{
    public enum CreateInstanceStage
    {
        BuildingEnvironment,
        Configuring,
        InstallingService,
        DownloadingAMP,
        Unpacking,
        VerifyConfiguration,
        Starting,
        Finished,
        Failed
    }

    public enum PostCreateAppActions
    {
        None
    }

    public class CreateInstanceStateChangedEventArgs : EventArgs
    {
        public CreateInstanceStateChangedEventArgs(CreateInstanceStage NextStage, string Reason = "")
        {
            this.NextStage = NextStage;
            this.Reason = Reason;
        }

        public CreateInstanceStage NextStage { get; }
        public string Reason { get; }
    }

    /// <summary>
    /// Keeps the instances of the current user: a data store (~/.ampdata/instances.json) and one
    /// directory per instance holding its AMPConfig.conf and a copy of the instance program, taken
    /// from the local cache (~/.ampdata/cache/&lt;release stream&gt;/). On Linux each instance runs
    /// in a tmux session named AMP_&lt;name&gt;.
    /// </summary>
    public class LocalInstanceManager
    {
        public enum InstanceStartMode
        {
            TmuxSession
        }

        /// <summary>
        /// The file in the cache and in each instance directory that is started.
        /// </summary>
        public static readonly string InstanceProgram = OperatingSystem.IsWindows() ? "ampinstance.exe" : "ampinstance";

        /// <summary>
        /// This is getuid from the C library, so it can only be called off Windows, which LinuxUID
        /// guarantees by returning -1 there.
        /// </summary>
        [DllImport("libc", EntryPoint = "getuid")]
        private static extern uint GetUid();

        public static int LinuxUID => OperatingSystem.IsWindows() ? -1 : (int)GetUid();

        /// <summary>
        /// Whether UpdateFirewall also forwards ports on a UPnP gateway without being asked to.
        /// </summary>
        public static bool UPnPSyncEnabled { get; set; }

        private readonly ILogger log;
        /// <summary>
        /// Each method that changes this list, or an instance's stored properties, calls Save
        /// afterwards.
        /// </summary>
        private List<AMPInstanceBase> instances = new();

        public event EventHandler<CreateInstanceStateChangedEventArgs> CreateInstanceStateChanged;

        public LocalInstanceManager(ILogger log, IAuditLog audit, IPlatformInfo platform, IRunningTasksManager tasks, IFeatureManager features, IPluginMessagePusher messages = null, IConfigSerializer config = null)
        {
            this.log = log;
            // Loaded once, so changes made to the store file later by another process are not
            // seen.
            instances = GetUserInstances(InstancesFile).ToList();
        }

        public AMPReleaseStreams DefaultReleaseStream { get; set; } = AMPReleaseStreams.Mainline;
        public bool PrintDownloadProgressToConsole { get; set; }
        public bool UseDockerHostNetMode { get; set; }
        public bool SuppressDockerPsOnEveryInstanceRunningCheck { get; set; }
        public bool SuppressDockerImageUpdateOnInstanceUpdate { get; set; }
        public bool UseOverlays { get; set; }
        public string OverlayMetaURL { get; set; }
        public bool VerifySecurity { get; set; }
        public InstanceStartMode LinuxStartMode => InstanceStartMode.TmuxSession;

        public IEnumerable<AMPInstanceBase> Instances => instances;

        public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ampdata");

        public string GetInstanceStorePath() => Path.Combine(DataDirectory, "instances");

        private static string InstancesFile => Path.Combine(DataDirectory, "instances.json");

        internal static string CachePath(AMPReleaseStreams stream) => Path.Combine(DataDirectory, "cache", stream.ToString());

        /// <summary>
        /// The instances in another data store, such as another user's; none when it does not exist.
        /// </summary>
        public IEnumerable<AMPInstanceBase> GetUserInstances(string instancesJsonPath)
        {
            if (!File.Exists(instancesJsonPath))
                return Enumerable.Empty<AMPInstanceBase>();
            // A file holding null deserializes to null and is treated as empty. Every loaded
            // instance gets this manager so that its Start, Stop and Upgrade work.
            var found = JsonConvert.DeserializeObject<List<LocalAMPInstance>>(File.ReadAllText(instancesJsonPath)) ?? new();
            found.ForEach(i => i.Manager = this);
            return found;
        }

        private void Save()
        {
            Directory.CreateDirectory(DataDirectory);
            // Writes the whole list each time, replacing the file.
            File.WriteAllText(InstancesFile, JsonConvert.SerializeObject(instances, Formatting.Indented));
        }

        /// <summary>
        /// Only local instances are found, and any other kind in the list is ignored by every
        /// lookup here.
        /// </summary>
        private LocalAMPInstance Find(Guid id) => instances.OfType<LocalAMPInstance>().FirstOrDefault(i => i.InstanceID == id);

        private void Stage(CreateInstanceStage stage, string reason = "") => CreateInstanceStateChanged?.Invoke(this, new(stage, reason));

        public async Task<ActionResult> CreateInstance(AMPInstanceBase instance, PostCreateAppActions postCreate = PostCreateAppActions.None, IRunningTasksManager tasks = null, bool skipCache = false)
        {
            // Every failure raises the Failed stage with its reason before returning it.
            ActionResult Fail(string reason)
            {
                Stage(CreateInstanceStage.Failed, reason);
                return ActionResult.FailureReason(reason);
            }

            Stage(CreateInstanceStage.BuildingEnvironment);
            // A name must start with a letter followed by letters, digits or underscores: Server_2
            // passes, while 2server and my-server fail.
            if (string.IsNullOrWhiteSpace(instance.InstanceName) || !Regex.IsMatch(instance.InstanceName, "^[A-Za-z][A-Za-z0-9_]*$"))
                return Fail("The instance name must be alphanumeric and start with a letter.");
            // Compared without case, so Server clashes with server.
            if (instances.Any(i => i.InstanceName.Equals(instance.InstanceName, StringComparison.OrdinalIgnoreCase)))
                return Fail($"An instance named {instance.InstanceName} already exists.");
            if (instance is not LocalAMPInstance local)
                return Fail("Only local instances can be created here.");
            local.Manager = this;
            // Defaults to a directory named after the instance under the instance store. An absent
            // or empty directory is accepted.
            local.Path ??= Path.Combine(GetInstanceStorePath(), instance.InstanceName);
            if (Directory.Exists(local.Path) && Directory.EnumerateFileSystemEntries(local.Path).Any())
                return Fail($"The directory {local.Path} is not empty.");
            Directory.CreateDirectory(local.Path);

            Stage(CreateInstanceStage.Configuring);
            var settings = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(local.ProvisionUsername))
            {
                // The instance program sets up this login at its first start, then drops these lines.
                settings["Login.ResetUsername"] = local.ProvisionUsername;
                settings["Login.ResetPassword"] = local.ProvisionPassword ?? "";
            }
            local.WriteConfig(settings);

            Stage(CreateInstanceStage.DownloadingAMP);
            // Fails at once when skipCache is set.
            var copied = CopyFromCache(local, skipCache);
            if (!copied.Status)
            {
                // Removes the directory, including the config file just written.
                Directory.Delete(local.Path, true);
                return Fail(copied.Reason);
            }

            Stage(CreateInstanceStage.Unpacking);
            Stage(CreateInstanceStage.VerifyConfiguration);
            if (!File.Exists(Path.Combine(local.Path, InstanceProgram)) || !File.Exists(local.ConfigPath))
                return Fail("The instance program or its configuration is missing after creation.");

            // The instance joins the list and the store only here, so a failure at any earlier
            // step leaves the store as it was.
            instances.Add(local);
            Save();
            log.Info($"Created instance {local.InstanceName} ({local.Module}) at {local.Path}");
            Stage(CreateInstanceStage.Finished);
            // Every step is synchronous, and the result is wrapped to fit the async signature.
            return await Task.FromResult(ActionResult.Success);
        }

        /// <summary>
        /// Copies the instance program of the instance's release stream from the local cache into its
        /// directory and records the version. Nothing is downloaded.
        /// </summary>
        private ActionResult CopyFromCache(LocalAMPInstance instance, bool skipCache)
        {
            var cache = CachePath(instance.ReleaseStream);
            if (skipCache)
                return ActionResult.FailureReason("Downloading the instance program is not available here; run without --nocache to use the local cache.");
            if (!File.Exists(Path.Combine(cache, InstanceProgram)))
                return ActionResult.FailureReason($"No copy of the instance program for the {instance.ReleaseStream} stream is in the local cache ({cache}).");

            // Copies every file under the cache, keeping relative paths and overwriting:
            // cache/lib/a.dll lands at <instance>/lib/a.dll. The version file is copied too.
            foreach (var file in Directory.EnumerateFiles(cache, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(instance.Path, Path.GetRelativePath(cache, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            // Gives the copied program the cached file's mode plus owner execute, so it can be
            // started even if the cached copy lacks that bit.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(Path.Combine(instance.Path, InstanceProgram), File.GetUnixFileMode(Path.Combine(cache, InstanceProgram)) | UnixFileMode.UserExecute);
            var versionFile = Path.Combine(cache, "version");
            // A missing or unparsable version file keeps the version already recorded.
            instance.AMPVersion = File.Exists(versionFile) && Version.TryParse(File.ReadAllText(versionFile).Trim(), out var version) ? version : instance.AMPVersion;
            return ActionResult.Success;
        }

        public Task<ActionResult> ReconfigureInstance(AMPInstanceBase instance)
        {
            // Rewrites the config file from the instance as found in the list, not from the object
            // passed in, then saves the store.
            if (Find(instance.InstanceID) is not { } local)
                return Task.FromResult(ActionResult.FailureReason($"No such instance: {instance.InstanceName}"));
            local.WriteConfig();
            Save();
            return Task.FromResult(ActionResult.Success);
        }

        public Task ResetInstanceLogin(Guid instanceId, string username, string password)
        {
            // An unknown ID does nothing, and the store is not saved because only the config file
            // changes.
            Find(instanceId)?.WriteConfig(new() { ["Login.ResetUsername"] = username, ["Login.ResetPassword"] = password });
            return Task.CompletedTask;
        }

        public async Task StartInstance(Guid instanceId)
        {
            if (Find(instanceId) is { } instance)
                await instance.Start();
        }

        public void SetInstanceMustUpdate(Guid instanceId)
        {
            if (Find(instanceId) is not { } instance) return;
            // The instance is only flagged and saved here; the copy happens at its next Start.
            instance.MustUpdate = true;
            Save();
        }

        public void SetInstanceReleaseStream(Guid instanceId, AMPReleaseStreams stream)
        {
            if (Find(instanceId) is not { } instance) return;
            // Also rewrites the release stream line in the config file, and the next copy from the
            // cache uses the new stream's directory.
            instance.ReleaseStream = stream;
            instance.WriteConfig();
            Save();
        }

        public void SetInstanceAutostart(Guid instanceId, bool autostart)
        {
            if (Find(instanceId) is not { } instance) return;
            // Kept only in the store file, not in the config file.
            instance.DaemonAutostart = autostart;
            Save();
        }

        public async Task<ActionResult> UpgradeInstance(Guid instanceId, bool restartIfRunning, bool skipCache = false)
        {
            if (Find(instanceId) is not { } instance)
                return ActionResult.FailureReason("No such instance.");
            bool wasRunning = instance.Running;
            // A failed stop returns before any file is touched.
            if (wasRunning && !await instance.Stop())
                return ActionResult.FailureReason("The instance did not stop.");
            var copied = CopyFromCache(instance, skipCache);
            // On failure the instance stays stopped and MustUpdate keeps its value.
            if (!copied.Status)
                return copied;
            instance.MustUpdate = false;
            instance.WriteConfig();
            Save();
            // Restarts only an instance that was running before; a stopped one stays stopped even
            // when restartIfRunning is true.
            if (wasRunning && restartIfRunning)
                return await instance.Start();
            return ActionResult.Success;
        }

        /// <summary>
        /// Compares the instance's copy of the instance program with the cached one: files the
        /// instance lacks are missing, files whose contents differ are damaged.
        /// </summary>
        public ActionResult ValidateFiles(LocalAMPInstance instance, out List<string> missing, out List<string> damaged)
        {
            missing = new();
            damaged = new();
            var cache = CachePath(instance.ReleaseStream);
            if (!Directory.Exists(cache))
                return ActionResult.FailureReason($"There is no cached copy of the {instance.ReleaseStream} stream to compare with ({cache}).");
            // Walks the cache, not the instance, so files that only the instance has are never
            // reported. Each pair of files is read fully and compared byte for byte.
            foreach (var file in Directory.EnumerateFiles(cache, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(cache, f)))
            {
                var local = Path.Combine(instance.Path, file);
                if (!File.Exists(local))
                    missing.Add(file);
                else if (!File.ReadAllBytes(local).AsSpan().SequenceEqual(File.ReadAllBytes(Path.Combine(cache, file))))
                    damaged.Add(file);
            }
            // Success only means the comparison ran; callers judge the outcome from the two lists.
            return ActionResult.Success;
        }

        public async Task<bool> RemoveInstance(Guid instanceId)
        {
            if (Find(instanceId) is not { } instance)
                return false;
            // An instance that will not stop is kept, with its files, and false is returned.
            if (instance.Running && !await instance.Stop())
                return false;
            if (Directory.Exists(instance.Path))
                Directory.Delete(instance.Path, true);
            instances.Remove(instance);
            Save();
            log.Info($"Deleted instance {instance.InstanceName}");
            return true;
        }

        public Task DetachInstance(Guid instanceId)
        {
            // Removes the instance from the list and the store only; its directory and files stay.
            // Any kind of instance with the ID is removed.
            instances.RemoveAll(i => i.InstanceID == instanceId);
            Save();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Registers an existing instance directory from its AMPConfig.conf.
        /// </summary>
        public Task<ActionResult> AttachInstance(string path, IRunningTasksManager tasks, string licenceKey, bool keepExistingId)
        {
            Task<ActionResult> Fail(string reason)
            {
                log.Error(reason);
                return Task.FromResult(ActionResult.FailureReason(reason));
            }
            var config = LocalAMPInstance.ReadConfig(Path.Combine(path, "AMPConfig.conf"));
            // Both a missing file and a file with no key=value lines end here.
            if (config.Count == 0)
                return Fail("The directory has no AMPConfig.conf.");
            var instance = LocalAMPInstance.FromConfig(config, Path.GetFullPath(path));
            instance.Manager = this;
            // A fresh ID is given unless the caller asks to keep the file's ID and that ID parsed,
            // so Guid.Empty is always replaced.
            if (!keepExistingId || instance.InstanceID == Guid.Empty)
                instance.InstanceID = Guid.NewGuid();
            if (!string.IsNullOrWhiteSpace(licenceKey))
                instance.ProvisionLicence = licenceKey;
            // Checked after the ID is settled, against both the ID and the name compared without
            // case.
            if (instances.Any(i => i.InstanceID == instance.InstanceID || i.InstanceName.Equals(instance.InstanceName, StringComparison.OrdinalIgnoreCase)))
                return Fail($"An instance named {instance.InstanceName} or with ID {instance.InstanceID} is already registered.");
            // Writes the settled ID and licence back to the config file before the instance is
            // registered.
            instance.WriteConfig();
            instances.Add(instance);
            Save();
            log.Info($"Attached instance {instance.InstanceName} from {instance.Path}");
            return Task.FromResult(ActionResult.Success);
        }

        public async Task<ActionResult> WaitForInstanceToExit(AMPInstanceBase instance, CancellationToken token)
        {
            // Polls once a second. Cancelling the token makes Task.Delay throw instead of this
            // method returning a result.
            while (instance.Running)
                await Task.Delay(1000, token);
            return ActionResult.Success;
        }
    }
}
