/*
 * Represents one instance that lives in its own directory on this machine and runs inside its own
 * tmux session. Its state is split between two stores. The serialized properties go to the
 * manager's instance list, while identity, network settings and deployment arguments are mirrored
 * into the instance's key=value config file through WriteConfig and read back by FromConfig.
 * Start, Stop, Upgrade and suspension all go through Manager, which must be set before they are
 * called; the manager sets it whenever it loads, creates or attaches an instance.
 */
using ModuleShared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace InstanceManagerPlugin
{
    /// <summary>
    /// An instance on this machine, in its own directory with its AMPConfig.conf. On Linux it runs
    /// the instance program in the tmux session AMP_&lt;name&gt;.
    /// </summary>
    public class LocalAMPInstance : AMPInstanceBase
    {
        public bool IsContainerInstance { get; set; }
        public bool IsSharedInstance { get; set; }
        public bool AutoConfigure { get; set; }
        public bool MatchVersion { get; set; }
        /// <summary>
        /// Set by SetInstanceMustUpdate: the next start upgrades the instance first.
        /// </summary>
        public bool MustUpdate { get; set; }
        public bool Suspended { get; set; }
        /// <summary>
        /// These are kept out of the serialized store and reach disk only as the one-time login
        /// lines that CreateInstance writes to the config file.
        /// </summary>
        [JsonIgnore]
        public string ProvisionUsername { get; set; }
        [JsonIgnore]
        public string ProvisionPassword { get; set; }
        /// <summary>
        /// Not serialized, so every instance read from JSON needs Manager set again, as
        /// GetUserInstances does.
        /// </summary>
        [JsonIgnore]
        internal LocalInstanceManager Manager { get; set; }

        [JsonIgnore]
        internal string ConfigPath => System.IO.Path.Combine(Path, "AMPConfig.conf");

        private string SessionName => $"AMP_{InstanceName}";

        /// <summary>
        /// The = prefix makes tmux match the session name exactly, so the session for foo is not
        /// matched by the one for foobar.
        /// </summary>
        [JsonIgnore]
        public override bool Running => Tmux($"has-session -t ={SessionName}") == 0;

        private static int Tmux(string arguments) => Utilities.RunUtility(Utilities.GetEnvPathContaining("tmux") ?? "tmux", arguments, "", null, true);

        public override async Task<ActionResult> Start()
        {
            if (Suspended)
                return ActionResult.FailureReason("This instance is suspended.");
            if (Running)
                return ActionResult.Success;
            // Running was checked above, so the upgrade never has to stop the instance; a
            // successful upgrade also clears MustUpdate.
            if (MustUpdate && !(await Upgrade()).Status)
                return ActionResult.FailureReason("The pending update could not be applied.");
            if (Tmux($"new-session -d -s {SessionName} -c \"{Path}\" ./{LocalInstanceManager.InstanceProgram}") != 0)
                return ActionResult.FailureReason("tmux could not start the instance.");
            // An instance program that fails at once takes its session with it.
            await Task.Delay(1000);
            return Running ? ActionResult.Success : ActionResult.FailureReason("The instance exited straight after starting.");
        }

        /// <summary>
        /// Interrupts the instance program and waits up to 30 seconds for it to exit, then ends the
        /// session.
        /// </summary>
        public override async Task<bool> Stop()
        {
            Tmux($"send-keys -t ={SessionName}: C-c");
            // Sixty waits of 500 ms give the 30 seconds, and the loop ends early once the session
            // is gone.
            for (int i = 0; i < 60 && Running; i++)
                await Task.Delay(500);
            if (Running)
                Tmux($"kill-session -t ={SessionName}");
            return !Running;
        }

        public override Task<ActionResult> Upgrade() => Manager.UpgradeInstance(InstanceID, false);

        /// <summary>
        /// Suspended is set and saved whether or not Stop succeeded.
        /// </summary>
        public override async Task Suspend()
        {
            if (Running)
                await Stop();
            Suspended = true;
            await Manager.ReconfigureInstance(this);
        }

        public override async Task Unsuspend()
        {
            Suspended = false;
            await Manager.ReconfigureInstance(this);
        }

        /// <summary>
        /// Lines without = are dropped, and each line splits at its first =, so a=b=c gives key a
        /// and value b=c. Keys and values are trimmed, a key appearing twice makes ToDictionary
        /// throw, and a missing file gives an empty dictionary.
        /// </summary>
        internal static Dictionary<string, string> ReadConfig(string path) => File.Exists(path)
            ? File.ReadAllLines(path).Where(l => l.Contains('=')).Select(l => l.Split('=', 2)).ToDictionary(p => p[0].Trim(), p => p[1].Trim())
            : new();

        /// <summary>
        /// Writes the instance's own settings and its deployment arguments into AMPConfig.conf,
        /// keeping the other lines there, plus any extra settings given.
        /// </summary>
        internal void WriteConfig(Dictionary<string, string> extra = null)
        {
            var config = ReadConfig(ConfigPath);
            config["Meta.InstanceID"] = InstanceID.ToString();
            config["Meta.InstanceName"] = InstanceName;
            config["Meta.FriendlyName"] = FriendlyName ?? InstanceName;
            config["Meta.Module"] = Module;
            config["Meta.ReleaseStream"] = ReleaseStream.ToString();
            config["Webserver.IP"] = IP;
            config["Webserver.Port"] = Port.ToString();
            // An empty licence leaves any Licence.Key already in the file as it was.
            if (!string.IsNullOrEmpty(ProvisionLicence))
                config["Licence.Key"] = ProvisionLicence;
            // Extra settings are applied after the deployment arguments, so they win on a shared
            // key.
            foreach (var pair in DeploymentArgs.Concat(extra ?? new()))
                config[pair.Key] = pair.Value;
            File.WriteAllLines(ConfigPath, config.Select(p => $"{p.Key}={p.Value}"));
        }

        internal static LocalAMPInstance FromConfig(Dictionary<string, string> config, string path)
        {
            // These are the keys written from the instance's own properties. They and all Login.
            // lines are kept out of DeploymentArgs, so the one-time login lines are not copied
            // back on later writes.
            var own = new[] { "Meta.InstanceID", "Meta.InstanceName", "Meta.FriendlyName", "Meta.Module", "Meta.ReleaseStream", "Webserver.IP", "Webserver.Port", "Licence.Key" };
            var name = config.GetValueOrDefault("Meta.InstanceName") ?? System.IO.Path.GetFileName(path);
            return new LocalAMPInstance
            {
                InstanceID = Guid.TryParse(config.GetValueOrDefault("Meta.InstanceID"), out var id) ? id : Guid.Empty,
                InstanceName = name,
                FriendlyName = config.GetValueOrDefault("Meta.FriendlyName") ?? name,
                Module = config.GetValueOrDefault("Meta.Module"),
                ReleaseStream = Enum.TryParse<AMPReleaseStreams>(config.GetValueOrDefault("Meta.ReleaseStream"), out var stream) ? stream : AMPReleaseStreams.Mainline,
                IP = config.GetValueOrDefault("Webserver.IP") ?? "0.0.0.0",
                Port = int.TryParse(config.GetValueOrDefault("Webserver.Port"), out var port) ? port : 8080,
                ProvisionLicence = config.GetValueOrDefault("Licence.Key"),
                Path = path,
                DeploymentArgs = config.Where(p => !own.Contains(p.Key) && !p.Key.StartsWith("Login.")).ToDictionary(p => p.Key, p => p.Value)
            };
        }
    }
}
