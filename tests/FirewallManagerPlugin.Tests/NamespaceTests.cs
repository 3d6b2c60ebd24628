using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using InstanceManagerPlugin;
using ModuleShared;
using PluginHost;
using Unity;

namespace FirewallManagerPlugin.Tests;

/// <summary>
/// Each test runs itself again as root in a private network and mount namespace, over a copy of
/// /etc, so iptables, ufw and the firewall-cmd stand-in change only that namespace's rules and
/// files, never this machine's.
/// </summary>
public class NamespaceTests
{
    /// <summary>
    /// CallerMemberName passes the calling test's name, so each test asks for its own isolated run.
    /// </summary>
    private static async Task<bool> RunIsolatedAsync([CallerMemberName] string test = "") =>
        await Isolation.RunAsync(typeof(NamespaceTests), _ => "ip link set lo multicast on && ip route add 224.0.0.0/4 dev lo", test) != null;

    private static async Task<IFirewallManager> LoadPluginAsync()
    {
        var host = new Host(Directory.CreateTempSubdirectory("firewall").FullName, TextWriter.Null);
        await host.LoadAsync("ProductStockCheckerModule", "FirewallManagerPlugin");
        // The backend that the plug-in registered is what the tests check with IsType.
        return host.Container.Resolve<IFeatureManager>().RequestFeature<IFirewallManager>();
    }

    private static async Task AddListDeleteAsync(IFirewallManager firewall)
    {
        Assert.True((await firewall.AddRule(PortProtocol.UDP, 27015, "AMP:Game01:Game.Port", 3)).Status);
        // ufw lists an IPv6 copy of each rule beside it.
        var rule = Assert.Single(firewall.GetFirewallRules(), r => r.Comment == "AMP:Game01:Game.Port" && r.Ipprotocol != NetProtocol.IPv6);
        Assert.Equal((PortProtocol.UDP, 27015, 3), (rule.Protocol, rule.Port, rule.Range));

        Assert.True((await firewall.DeleteRule(rule)).Status);
        Assert.DoesNotContain(firewall.GetFirewallRules(), r => r.Comment == "AMP:Game01:Game.Port");

        // A rule for both protocols is added under one comment, and deleting by Both must remove
        // every entry with that comment.
        Assert.True((await firewall.AddRule(PortProtocol.Both, 8081, "AMP:Game01:Web.Port")).Status);
        Assert.True((await firewall.DeleteRule(PortProtocol.Both, 8081, "AMP:Game01:Web.Port")).Status);
        Assert.DoesNotContain(firewall.GetFirewallRules(), r => r.Comment == "AMP:Game01:Web.Port");
    }

    [Fact]
    public async Task ThePluginRegistersIptablesWhichAddsListsAndDeletesRules()
    {
        if (await RunIsolatedAsync()) return;

        var firewall = await LoadPluginAsync();

        Assert.IsType<IptablesFirewall>(firewall);
        await AddListDeleteAsync(firewall);
    }

    [Fact]
    public async Task AnEnabledUfwIsPickedAndAddsListsAndDeletesRules()
    {
        if (await RunIsolatedAsync()) return;
        // ufw is enabled inside the namespace before the plug-in loads, so its detection picks ufw
        // rather than iptables.
        Process.Start("ufw", ["--force", "enable"])!.WaitForExit();

        var firewall = await LoadPluginAsync();

        Assert.IsType<UfwFirewall>(firewall);
        await AddListDeleteAsync(firewall);
    }

    [Fact]
    public async Task FirewallCmdIsPickedBeforeIptablesAndItsRulesAreKept()
    {
        if (await RunIsolatedAsync()) return;
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs", "firewalld"))) stubs = Path.GetDirectoryName(stubs)!;
        var bin = Directory.CreateTempSubdirectory("firewalld").FullName;
        File.Copy(Path.Combine(stubs, "stubs", "firewalld", "firewall-cmd"), Path.Combine(bin, "firewall-cmd"));
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

        var firewall = await LoadPluginAsync();

        Assert.IsType<FirewallDFirewall>(firewall);
        Assert.True((await firewall.AddRule(PortProtocol.Both, 27015, "AMP:Game01:Game.Port", 3)).Status);
        // Both protocols with a range of 3 become two entries, one for tcp and one for udp, each
        // written as 27015-27017.
        Assert.Equal(["27015-27017/tcp", "27015-27017/udp"], File.ReadAllLines(Path.Combine(bin, "ports")));
        // A fresh FirewallDFirewall lists the two rules too, so the rules are read back through
        // firewall-cmd and not from state held by the first instance.
        Assert.Equal(2, new FirewallDFirewall().GetFirewallRules().Count(r => r.Comment == "AMP:Game01:Game.Port"));
        Assert.True((await firewall.DeleteRule(PortProtocol.Both, 27015, "AMP:Game01:Game.Port", 3)).Status);
        Assert.Empty(File.ReadAllLines(Path.Combine(bin, "ports")));
        Assert.Empty(new FirewallDFirewall().GetFirewallRules());
    }

    [Fact]
    public async Task SyncOpensTheInstancesPortsThenClosesTheOnesNoLongerUsed()
    {
        if (await RunIsolatedAsync()) return;
        var firewall = new IptablesFirewall();
        var instance = FirewallTests.Instance("Game01", 8081, "0.0.0.0", ("GameModule.Game.UDPPort", 27015));

        // Reads the AMP-tagged rules now present, plans against the instance using the backend's
        // own capability flags, and applies the plan.
        async Task<FirewallSync.ApplyOutcome> SyncAsync()
        {
            var plan = FirewallRuleSync.ComputePlan(FirewallSync.SelectAMPRules(firewall.GetFirewallRules()), FirewallSync.BuildDesiredUsages([instance]),
                firewall.SupportsNativePortRanges, firewall.SupportsBothProtocolsInSingleRule);
            return await FirewallSync.ApplyPlanAsync(firewall, plan);
        }

        // The first sync adds two rules: the web port 8081 and game port 27015.
        Assert.Equal(2, (await SyncAsync()).Added.Count);
        // Moving the game port makes 27015 stale, so the next sync must add 27016, remove 27015
        // and keep 8081.
        instance.DeploymentArgs["GameModule.Game.UDPPort"] = "27016";
        var outcome = await SyncAsync();

        Assert.True(outcome.Success);
        Assert.Equal(27016, Assert.Single(outcome.Added).Port);
        Assert.Equal(27015, Assert.Single(outcome.Removed).Port);
        Assert.Equal([8081, 27016], firewall.GetFirewallRules().Select(r => r.Port).Order());
    }

    [Fact]
    public async Task UpnpForwardsListsAndRemovesPortsOnTheGateway()
    {
        if (await RunIsolatedAsync()) return;
        // The gateway is started before PortForwardingFW, so its SSDP listener and HTTP server are
        // ready when Test searches.
        var gateway = new LoopbackGateway();

        var upnp = new PortForwardingFW();

        Assert.True(upnp.Test());
        // A range of 2 gives two mappings, 27015 and 27016, under the same comment, since each
        // mapping covers a single port.
        Assert.True((await upnp.AddRule(PortProtocol.UDP, 27015, "AMP:Game01:Game.Port", 2)).Status);
        Assert.Equal(["27015/UDP AMP:Game01:Game.Port", "27016/UDP AMP:Game01:Game.Port"],
            upnp.GetFirewallRules().Select(r => $"{r.Port}/{(r.Protocol == PortProtocol.UDP ? "UDP" : "TCP")} {r.Comment}"));
        Assert.Equal("127.0.0.1", gateway.Mappings[("UDP", "27015")]["NewInternalClient"]);
        Assert.True((await upnp.DeleteRule(PortProtocol.UDP, 27015, "AMP:Game01:Game.Port", 2)).Status);
        Assert.Empty(upnp.GetFirewallRules());
    }

    /// <summary>
    /// A plain Internet Gateway Device on loopback for the UPnP test: answers SSDP searches, serves
    /// its description and keeps port mappings in memory.
    /// </summary>
    private sealed class LoopbackGateway
    {
        private const string Service = "urn:schemas-upnp-org:service:WANIPConnection:1";
        public readonly Dictionary<(string Protocol, string Port), Dictionary<string, string>> Mappings = new();

        public LoopbackGateway()
        {
            // Port for the description and control server, in 20000–31999.
            int port = Random.Shared.Next(20000, 32000);
            var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            var ssdp = new UdpClient();
            // ReuseAddress lets this socket bind port 1900 even if another socket holds it;
            // joining the group on loopback receives searches sent there.
            ssdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            ssdp.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
            ssdp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"), IPAddress.Loopback);
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var search = await ssdp.ReceiveAsync();
                    // Only M-SEARCH packets get an answer, and its LOCATION points at this
                    // gateway's description.
                    if (Encoding.ASCII.GetString(search.Buffer).StartsWith("M-SEARCH"))
                        await ssdp.SendAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\nLOCATION: http://127.0.0.1:{port}/desc.xml\r\n\r\n"), search.RemoteEndPoint);
                }
            });
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var context = await http.GetContextAsync();
                    // Any GET gets the description, whatever the path. A POST is a SOAP call, and
                    // its action is taken from the SOAPAction header, which has the form
                    // "type#action".
                    var (status, body) = context.Request.HttpMethod == "GET"
                        ? (200, $"<root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device><serviceList><service><serviceType>{Service}</serviceType><controlURL>/ctl</controlURL></service></serviceList></device></root>")
                        : Soap(context.Request.Headers["SOAPAction"]!.Trim('"').Split('#')[1], XDocument.Load(context.Request.InputStream));
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                    context.Response.Close();
                }
            });
        }

        private (int, string) Soap(string action, XDocument request)
        {
            // Single throws when the body holds no element named after the action.
            var args = request.Descendants().Single(e => e.Name.LocalName == action).Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
            lock (Mappings)
            {
                // Mappings are keyed by protocol and external port; the index lookup has neither,
                // so its key is unused.
                var key = (args.GetValueOrDefault("NewProtocol", ""), args.GetValueOrDefault("NewExternalPort", ""));
                switch (action)
                {
                    case "AddPortMapping":
                        // The request arguments are stored whole, so later replies carry the
                        // internal port, lease, description, protocol and client as they were
                        // sent.
                        Mappings[key] = args;
                        return Reply(action, new());
                    case "DeletePortMapping":
                        // Deleting or reading a mapping that does not exist gives fault 714, which
                        // GetSpecificMappingAsync turns into null.
                        return Mappings.Remove(key) ? Reply(action, new()) : Fault(714);
                    case "GetSpecificPortMappingEntry":
                        return Mappings.TryGetValue(key, out var found) ? Reply(action, found) : Fault(714);
                    default:
                        // Anything else is treated as GetGenericPortMappingEntry. An index past
                        // the last mapping gives fault 713, which ends the listing loop in
                        // GetAllMappingsAsync.
                        var index = int.Parse(args["NewPortMappingIndex"]);
                        return index < Mappings.Count ? Reply(action, Mappings.Values.ElementAt(index)) : Fault(713);
                }
            }
        }

        /// <summary>
        /// NewRemoteHost is left out of the reply; the other stored arguments are echoed as child
        /// elements of the Response element that CallAsync looks for.
        /// </summary>
        private static (int, string) Reply(string action, Dictionary<string, string> values) =>
            (200, $"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><u:{action}Response xmlns:u=\"{Service}\">" +
                string.Concat(values.Where(v => v.Key != "NewRemoteHost").Select(v => $"<{v.Key}>{v.Value}</{v.Key}>")) + $"</u:{action}Response></s:Body></s:Envelope>");

        /// <summary>
        /// Status 500 with a UPnPError makes CallAsync throw a MappingException that carries this
        /// code; the description is NoSuchEntryInArray for every code.
        /// </summary>
        private static (int, string) Fault(int code) =>
            (500, $"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>{code}</errorCode><errorDescription>NoSuchEntryInArray</errorDescription></UPnPError></detail></s:Fault></s:Body></s:Envelope>");
    }
}
