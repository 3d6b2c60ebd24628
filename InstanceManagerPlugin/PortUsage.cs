using ModuleShared;
using Newtonsoft.Json;
using System.Net;

namespace InstanceManagerPlugin
{
    public enum NetProtocol
    {
        Auto,
        IPv4,
        IPv6,
        Both
    }

    /// <summary>
    /// A port (or run of ports) an instance uses, under the provision setting that names it.
    /// </summary>
    public class PortUsage
    {
        public int PortNumber { get; set; }
        public int Range { get; set; } = 1;
        public PortProtocol Protocol { get; set; }
        public string ProvisionNodeName { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// True when the port comes from the instance's own settings rather than from a guess.
        /// </summary>
        public bool Verified { get; set; }
        public bool IsUserDefined { get; set; }
        [JsonIgnore]
        public IPAddress AssociatedAddress { get; set; }
        [JsonIgnore]
        public AMPInstanceBase ByInstance { get; set; }

        /// <summary>
        /// Only ports reachable from other machines need opening: a port bound to loopback does not.
        /// </summary>
        [JsonIgnore]
        public bool IsFirewallTarget => AssociatedAddress == null || !IPAddress.IsLoopback(AssociatedAddress);

        public PortUsage Clone() => (PortUsage)MemberwiseClone();
    }
}
