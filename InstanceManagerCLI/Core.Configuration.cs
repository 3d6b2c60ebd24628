/*
 * Implements console tasks for bulk and single-instance administration, plus helpers that work out
 * this host's internal IP address. The bulk tasks match instance names against a wildcard, build
 * per-instance provisioning dictionaries and funnel each instance through ReconfigureInstance,
 * which merges the settings into DeploymentArgs and asks InstanceManager to apply them. The port
 * tasks compare an instance's declared ports against the host's active TCP and UDP listeners. The
 * networking helpers form a fallback chain: an environment override, then the source address of
 * the default route, then a non-loopback host address, and finally loopback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Net;
using System.Text;
using InstanceManagerPlugin;
using ModuleShared;

namespace InstanceManagerCLI
{
    public partial class Core : IDisposable
    {
		[ConsoleTask("Switch all instances to a given release stream", "", "", "switchall")]
        [AdvancedTask]
        private async Task<int> ChangeAllReleaseStreams(string ReleaseStream, [Description("Forces a release stream switch even if it's to a slower-tier stream.")] bool Force = false)
        {
            // Every instance is attempted in turn. A failure is recorded by name rather than
            // stopping the loop, so one bad instance does not block the rest.
            CheckIfUserIsMuppet();

            List<string> failed = new List<string>();

            // The suppression flag is shared state on InstanceManager. The finally block clears it
            // even if a switch throws, so later single-instance updates are not left suppressed.
            InstanceManager.SuppressDockerImageUpdateOnInstanceUpdate = true;
            try
            {
                // Iterates a snapshot of the instance list, so the loop does not depend on the
                // live collection while awaiting each switch.
                foreach (var i in InstanceManager.Instances.ToList())
                {
                    // Any non-zero return code from the per-instance switch counts as a failure.
                    if (await SwitchInstanceReleaseStream(i.InstanceName, ReleaseStream, Force) != 0)
                        failed.Add(i.InstanceName);
                }
            }
            finally
            {
                InstanceManager.SuppressDockerImageUpdateOnInstanceUpdate = false;
            }

            if (failed.Count > 0)
            {
                Log.Error($"{failed.Count} instance(s) were not switched: {string.Join(", ", failed)}");
                return ReturnCodes.ERROR;
            }
            return ReturnCodes.SUCCESS;
        }

        /// <summary>
        /// Writes one labelled line per property through InfoFormat and ends with a blank line to
        /// separate instances in a listing.
        /// </summary>
        private void PrintInstance(AMPInstanceBase Instance)
        {
            Console.WriteLine(InfoFormat, "Instance ID", Instance.InstanceID);
            Console.WriteLine(InfoFormat, "Module", Instance.Module);
            Console.WriteLine(InfoFormat, "Instance Name", Instance.InstanceName);
            Console.WriteLine(InfoFormat, "Friendly Name", Instance.FriendlyName);
            Console.WriteLine(InfoFormat, "URL", Instance.URL);
            Console.WriteLine(InfoFormat, "Running", Instance.Running ? "Yes" : "No");

            // Container and shared flags exist only on LocalAMPInstance, so other instance types
            // on Linux show just the autostart line. Other platforms report the Daemon flag
            // instead.
            if (OperatingSystem.IsLinux())
            {
                if (Instance is LocalAMPInstance linuxInstance)
                {
                    Console.WriteLine(InfoFormat, "Runs in Container", linuxInstance.IsContainerInstance ? "Yes" : "No");
                    Console.WriteLine(InfoFormat, "Runs as Shared", linuxInstance.IsSharedInstance ? "Yes" : "No");
                }
                Console.WriteLine(InfoFormat, "Start on Boot", Instance.DaemonAutostart ? "Yes" : "No");
            }
            else
            {
                Console.WriteLine(InfoFormat, "Service Instance", Instance.Daemon ? "Yes" : "No");
            }

            Console.WriteLine(InfoFormat, "AMP Version", Instance.AMPVersion);
            Console.WriteLine(InfoFormat, "Release Stream", Instance.ReleaseStream.ToString());
            Console.WriteLine(InfoFormat, "Data Path", Instance.Path);
            Console.WriteLine();
        }

        [ConsoleTask("Show port usage by a specific instance", "", "", "ports")]
        private void ShowInstancePorts(string InstanceName, bool IncludeAMPPort = true)
        {
            var instance = GetInstance(InstanceName);
            if (instance == null)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return;
            }

            IPGlobalProperties gIPProperties = IPGlobalProperties.GetIPGlobalProperties();
            // Port numbers are collected into sets without their bound addresses. A port counts as
            // listening if anything on the host uses it, whatever the IP.
            var tcpListeners = gIPProperties.GetActiveTcpListeners().Select(l => l.Port).ToHashSet();
            var udpListeners = gIPProperties.GetActiveUdpListeners().Select(l => l.Port).ToHashSet();
            var ports = instance.GetPortUsage();

            bool anyListening = false;
            Log.Info($"Port usage for {instance.InstanceName} ({instance.FriendlyName})");
            Log.Info($"Instance is currently {(instance.Running ? "running" : "not running")}.");
            // Checked even when IncludeAMPPort is false, so the final warning still considers the
            // web port.
            bool ampPortListening = tcpListeners.Contains(instance.Port);
            if (IncludeAMPPort)
                Log.Info($"{(tcpListeners.Contains(instance.Port) ? "LISTENING" : "CLOSED   ")}\t{instance.Port}\tTCP\t(Core.Webserver.Port)");
            foreach (var port in ports)
            {
                // A port declared as Both counts as listening if either a TCP or a UDP listener
                // holds it. Any protocol other than Both or TCP is checked against UDP listeners
                // only.
                bool isListening = port.Protocol == PortProtocol.Both ? tcpListeners.Contains(port.PortNumber) || udpListeners.Contains(port.PortNumber)
                    : port.Protocol == PortProtocol.TCP ? tcpListeners.Contains(port.PortNumber)
                        : udpListeners.Contains(port.PortNumber);
                anyListening |= isListening;
                // LISTENING = a TCP listener and/or a UDP listener (i.e. that something is already listening SOMEWHERE on this host using that port)
                Log.Info($"{(isListening ? "LISTENING" : "CLOSED   ")}\t{port.PortNumber}\t{port.Protocol}\t({port.ProvisionNodeName}){(port.Verified ? "" : " - Unverified")}");
            }
            // Only warns for stopped instances. A running instance's own listeners would otherwise
            // make its ports look taken.
            if (!instance.Running && (anyListening || ampPortListening))
                Log.Warning($"Some of the ports required by this instance are currently in use, which will prevent this instance from functioning correctly.");
        }

		[ConsoleTask("Show port usage for all instances", "", "", "allports")]
        private void ShowAllInstancePorts()
        {
            // Always uses the default IncludeAMPPort = true for each instance.
            InstanceManager.Instances.ForEach(i => ShowInstancePorts(i.InstanceName));
        }

        [ConsoleTask("Change the IP binding for all instances", "", "", "")]
        [AdvancedTask]
        private async Task RebindAllIPS(string InstanceNameWildcard, string IPBinding)
        {
            if (!MayPerformModifications())
                return;

            // The same wildcard-to-regex matching is shared by the bulk tasks. ToReconfigure is a
            // lazy query evaluated when enumerated.
            var matchRegex = Wildcard.ToRegex(InstanceNameWildcard);
            var ToReconfigure = InstanceManager.Instances.Where(im => im.InstanceName.IsMatch(matchRegex));
            var EmptyDict = new Dictionary<string, string>();

            foreach (var instance in ToReconfigure)
            {
                // The new IP is set on the instance object before ReconfigureInstance looks it up
                // again by name, so the regenerated settings pick it up.
                instance.IP = IPBinding;
                await ReconfigureInstance(instance.InstanceName, EmptyDict); // Pass an empty dict to trigger the automatic settings regen
            }
        }

        [ConsoleTask("Handout setting values line by line from the specified file to all instances from the wildcard", "", "", "")]
        [AdvancedTask]
        private async Task HandoutSettingsFromFile(string InstanceNameWildcard, string SettingNode, string ValuesFilename)
        {
            if (!MayPerformModifications())
                return;

            var matchRegex = Wildcard.ToRegex(InstanceNameWildcard);
            var ToReconfigure = InstanceManager.Instances.Where(im => im.InstanceName.IsMatch(matchRegex));
            // One dictionary is reused. Each pass overwrites the single SettingNode key before
            // reconfiguring.
            var NewSettingDict = new Dictionary<string, string>();

            if (!File.Exists(ValuesFilename))
            {
                Log.Error($"The specified filename {ValuesFilename} does not exist.");
                return;
            }
            var valueLines = await File.ReadAllLinesAsync(ValuesFilename);
            var i = 0;
            if (valueLines.Length < ToReconfigure.Count())
            {
                Log.Error($"Insufficient number of values supplied. File contains {valueLines.Length} values but there are {ToReconfigure.Count()} instances.");
                return;
            }
            foreach (var instance in ToReconfigure)
            {
                NewSettingDict[SettingNode] = valueLines[i++];
                await ReconfigureInstance(instance.InstanceName, NewSettingDict);
            }
        }

		[ConsoleTask("Change the IP/Port binding of an existing AMP instance", "", "", "")]
        private async Task RebindInstance(string InstanceName, string IPBinding, int PortNumber)
        {
            if (!MayPerformModifications())
                return;

            var instance = GetInstance(InstanceName);
            if (instance == null)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return;
            }

            // Only applies on Linux. On other systems any port number passes this check.
            if (PortNumber < 1024 && OperatingSystem.IsLinux())
            {
                Log.Error("Ports lower than 1024 may not be used, as these require root permissions on Linux systems.");
                return;
            }

            if (instance.Module == "ADS")
            {
                Log.Warning("WARNING: Rebinding ADS will break logins/management for all instances/controllers that rely on it.");
                Log.Error($" -- You will not be able to manage any existing instances if you do this --");
                Log.Warning("If you are not familiar with how AMP manages authentication and logins, ask for support before doing this.");
                Log.Info("This prompt is case-sensitive. You should avoid rebinding ADS if at all possible.");
                // Only an exact uppercase "Y" proceeds. A lowercase "y" is rejected with its own
                // message so the user re-reads the warning, and any other answer cancels.
                var response = Log.Query("Are you sure you want to rebind ADS? You will need to manually reconfigure any managed instances. [Y/N]");
                if (response == "y")
                {
                    Log.Error("Prompt rejected, please carefully re-read the above prompt.");
                    return;
                }
                else if (response != "Y")
                {
                    Log.Error("Prompt rejected, not rebinding.");
                    return;
                }
            }

            // IP and Port are changed in memory first. InstanceManager.ReconfigureInstance then
            // applies them, and result.Reason explains a failure.
            instance.IP = IPBinding;
            instance.Port = PortNumber;

            Log.Info($"Reconfiguring instance {InstanceName}...");
            var result = await InstanceManager.ReconfigureInstance(instance);
            if (result.Status)
            {
                Log.Info($"Done. Use --ShowInstancesList to see your changes.");
                if (instance.Module == "ADS")
                    Log.Warning($"You should now run `ampinstmgr repairauth` on this system as well as any other AMP targets.");
            }
            else
                Log.Error($"Couldn't reconfigure the instance: {result.Reason}");
        }
		
		private static void IncrementArguments(int offset, Dictionary<string, string> IncProvision)
        {
            // Iterates a snapshot of the pairs so values can be reassigned during the loop.
            foreach (var k in IncProvision.ToList()) // Shallow Copy
            {
                var dest = k.Value;
                if (k.Value.StartsWith('@'))
                    dest = k.Value.Substring(1);
                else
                {
                    if (int.TryParse(dest, out var num))
                        dest = (num + offset).ToString();
                }
                IncProvision[k.Key] = dest;
            }
        }

		[ConsoleTask("Bulk reconfigure AMP instances. Takes a wildcard expression to match instance names. Numeric provision settings are auto-incremented using the last digits of an instance name minus one if present unless preceeeded by an `@`", "reconfiguremultiple", "", "")]
        [AdvancedTask]
        private async Task ReconfigureMultiple(string InstanceNameWildcard, Dictionary<string, string> ProvisionSettings)
        {
            if (!MayPerformModifications())
                return;

            var matchRegex = Wildcard.ToRegex(InstanceNameWildcard);
            var ToReconfigure = InstanceManager.Instances.Where(im => im.InstanceName.IsMatch(matchRegex));

            if (!ToReconfigure.Any())
            {
                Log.Info($"No instances matching '{InstanceNameWildcard}'");
                return;
            }

            foreach (var instance in ToReconfigure)
            {
                var ProvisionArgs = new Dictionary<string, string>();
                ProvisionArgs.AddRange(ProvisionSettings); // Copy our template dict in for each loop, otherwise the increments accumulate across instances
                // Takes the digits after the final hyphen. "server-3" gives 3 and an offset of 2,
                // while "server-1" gives offset 0, which leaves numbers unchanged but still strips
                // '@'. Names without a trailing "-digits" skip IncrementArguments, so their '@'
                // prefixes are passed through untouched.
                var m = Regex.Match(instance.InstanceName, @"-(\d+)$");
                if (m.Success && int.TryParse(m.Groups[1].Value, out int num))
                    IncrementArguments(num - 1, ProvisionArgs);
                await ReconfigureInstance(instance.InstanceName, ProvisionArgs);
            }
        }

		[ConsoleTask("Reconfigure an AMP instance", "Allows you to specify new provisioning arguments for an existing instance and apply them", "", "reconfigure")]
        private async Task ReconfigureInstance(string InstanceName, Dictionary<string, string> ProvisionSettings)
        {
            if (!MayPerformModifications())
                return;

            var instance = GetInstance(InstanceName);

            if (instance == null)
            {
                Log.Error($"No such instance matching name: '{InstanceName}'");
                return;
            }

            // Merges into the existing DeploymentArgs, so only the supplied keys change. An empty
            // dictionary changes nothing and just re-runs the reconfiguration.
            foreach (var kvp in ProvisionSettings)
                instance.DeploymentArgs[kvp.Key] = kvp.Value;

            Log.Info($"Reconfiguring instance {InstanceName}...");
            var result = await InstanceManager.ReconfigureInstance(instance);
            if (result.Status)
                Log.Info($"Done. Use --ShowInstancesList to see your changes.");
            else
                Log.Error($"Couldn't reconfigure the instance: {result.Reason}");
        }

		[ConsoleTask("Display the version", "", "", "")]
        private static void Version()
        {
        }

		/// <summary>
		/// Only SocketException is turned into an empty array; other exceptions from the lookup
		/// still propagate.
		/// </summary>
		public static IPAddress[] TryGetHostAddresses(string hostNameOrAddress)
        {
            try
            {
                return Dns.GetHostAddresses(hostNameOrAddress);
            }
            catch (System.Net.Sockets.SocketException)
            {
                return Array.Empty<IPAddress>();
            }
        }

        /// <summary>
        /// Connecting a UDP socket sends no packet. It only makes the OS choose a route, so
        /// LocalEndPoint then reveals the source address the host would use. Any exception,
        /// including passing an IPv6 destination to this IPv4 socket, yields (null, null).
        /// </summary>
        private static (IPAddress? gateway, IPAddress? sourceAddress) GetRouteInfo(IPAddress? destination = null)
        {
            try
            {
                if (destination == null) // 1.0.0.0 - arbitrary internet IP we can't talk to, used to select default route
                    destination = IPAddress.Parse("1.0.0.0");

                using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    s.Connect(destination, 0);
                    var src = ((System.Net.IPEndPoint)s.LocalEndPoint!).Address;
                    s.Close();

                    // The gateway is the first IPv4 gateway found on any interface. It is not
                    // derived from the route chosen above.
                    var gateway = NetworkInterface.GetAllNetworkInterfaces()
                        .SelectMany(nic => nic.GetIPProperties().GatewayAddresses)
                        .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;

                    return (gateway, src);
                }
            }
            catch
            {
                return (null, null);
            }
        }

        /// <summary>
        /// Strips the 7-character "base64:" prefix and decodes the rest as UTF-8. Malformed base64
        /// throws FormatException to the caller. Arguments without the prefix are returned
        /// unchanged.
        /// </summary>
        private static string DecodeBase64Arg(string arg) => arg.StartsWith("base64:")
            ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(arg.Substring(7)))
            : arg;

        private static IPAddress GetPreferredInternalIP()
        {
            // An INTERNAL_IP environment variable that parses as an address overrides all
            // detection. An unparsable value is ignored and detection continues.
            var hint = Environment.GetEnvironmentVariable("INTERNAL_IP");
            if (hint != null && IPAddress.TryParse(hint, out var hintIP))
                return hintIP;

            // If your IPv4 default route gateway is somewhere on your LAN, then that LAN IP should be reachable by other hosts (for the IM host and containers)
            var src = GetRouteInfo().sourceAddress;
            if (src != null)
                return src;

            // Ordering works because AddressFamily.InterNetwork has a lower enum value than
            // InterNetworkV6. Loopback is returned only if the DNS lookup yields no other address.
            var addresses = TryGetHostAddresses(Dns.GetHostName())
                .Where(a => !IPAddress.IsLoopback(a))
                .OrderBy(a => a.AddressFamily); // prefer IPv4 over IPv6 if multiple

            // prefer IPv4 over IPv6
            return addresses.FirstOrDefault() ?? IPAddress.Loopback;
        }
    }
}
