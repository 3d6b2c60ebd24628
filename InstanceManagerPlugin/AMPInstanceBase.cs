using ModuleShared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace InstanceManagerPlugin
{
    public enum ManagementModes
    {
        Self,
        ADSCentral,
        Proxy
    }

    /// <summary>
    /// One instance as the instance manager keeps it in its data store.
    /// </summary>
    public abstract class AMPInstanceBase
    {
        public Guid InstanceID { get; set; } = Guid.NewGuid();
        /// <summary>
        /// The controller that manages this instance; empty when it manages itself.
        /// </summary>
        public Guid TargetID { get; set; }
        public string Module { get; set; }
        public string InstanceName { get; set; }
        public string FriendlyName { get; set; }
        public string IP { get; set; } = "0.0.0.0";
        public int Port { get; set; } = 8080;
        public bool IsHTTPS { get; set; }
        public string Path { get; set; }
        public bool DaemonAutostart { get; set; }
        public bool Daemon { get; set; }
        public Version AMPVersion { get; set; }
        public AMPReleaseStreams ReleaseStream { get; set; }
        public ManagementModes ManagementMode { get; set; }
        public bool ExcludeFromFirewall { get; set; }
        public bool AutomaticUPnP { get; set; }
        public List<PortUsage> CustomPorts { get; set; } = new();
        /// <summary>
        /// The provision settings the instance was created or reconfigured with, by setting node name.
        /// </summary>
        public Dictionary<string, string> DeploymentArgs { get; set; } = new();
        public string ProvisionLicence { get; set; }

        [JsonIgnore]
        public abstract bool Running { get; }

        public abstract Task<ActionResult> Start();
        public abstract Task<bool> Stop();
        public abstract Task<ActionResult> Upgrade();
        public abstract Task Suspend();
        public abstract Task Unsuspend();

        [JsonIgnore]
        public IPAddress ApplicationIPAddress => IPAddress.TryParse(IP, out var address) ? address : IPAddress.Any;

        [JsonIgnore]
        public string URL => $"{(IsHTTPS ? "https" : "http")}://{(ApplicationIPAddress.Equals(IPAddress.Any) ? "127.0.0.1" : IP)}:{Port}/";

        /// <summary>
        /// Port settings among the deployment arguments (node names ending in "Port"); the protocol
        /// comes from the node name (TCP, UDP, or both when it names both or neither).
        /// </summary>
        public IEnumerable<PortUsage> GetPortUsage() => DeploymentArgs
            .Where(a => a.Key.EndsWith("Port", StringComparison.OrdinalIgnoreCase) && int.TryParse(a.Value, out _))
            .Select(a => new PortUsage
            {
                PortNumber = int.Parse(a.Value),
                Protocol = a.Key.Contains("UDP", StringComparison.OrdinalIgnoreCase) == a.Key.Contains("TCP", StringComparison.OrdinalIgnoreCase) ? PortProtocol.Both
                    : a.Key.Contains("UDP", StringComparison.OrdinalIgnoreCase) ? PortProtocol.UDP : PortProtocol.TCP,
                ProvisionNodeName = a.Key,
                Description = a.Key,
                Verified = true,
                AssociatedAddress = ApplicationIPAddress,
                ByInstance = this
            });
    }
}
