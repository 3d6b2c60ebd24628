// Stand-in for Open.NAT, the NAT port-mapping library, which is not served here. It holds only what
// PortForwardingFW calls, and speaks UPnP IGD itself: SSDP discovery of an Internet Gateway Device,
// its description document, and the WANIPConnection SOAP actions for port mappings.
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Open.Nat
{
    /// <summary>
    /// The portMapper argument is never read: this stub always searches with UPnP SSDP, while
    /// Open.NAT's discoverer uses those flags to choose NAT-PMP, UPnP or both.
    /// </summary>
    public enum PortMapper
    {
        Pmp = 1,
        Upnp = 2
    }

    public class NatDeviceNotFoundException : Exception
    {
        public NatDeviceNotFoundException() : base("No NAT device was found.") { }
    }

    public class MappingException : Exception
    {
        public MappingException(int errorCode, string errorText) : base($"UPnP error {errorCode}: {errorText}") => ErrorCode = errorCode;
        public int ErrorCode { get; }
    }

    public class Mapping
    {
        /// <summary>
        /// Takes ModuleShared's PortProtocol, where Open.NAT's Mapping takes that library's own
        /// Protocol enum; it also has no private IP address, so CreatePortMapAsync always names
        /// this machine's address.
        /// </summary>
        public Mapping(PortProtocol protocol, int privatePort, int publicPort, int lifetime, string description)
        {
            Protocol = protocol;
            PrivatePort = privatePort;
            PublicPort = publicPort;
            Lifetime = lifetime;
            Description = description;
            Expiration = lifetime == 0 ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(lifetime);
        }

        public Mapping(PortProtocol protocol, int privatePort, int publicPort, string description) : this(protocol, privatePort, publicPort, 0, description) { }

        public PortProtocol Protocol { get; }
        public int PrivatePort { get; }
        public int PublicPort { get; }
        public int Lifetime { get; }
        public string Description { get; }
        public DateTime Expiration { get; }

        public bool IsExpired() => Expiration < DateTime.UtcNow;
    }

    public class NatDiscoverer
    {
        private static readonly IPEndPoint SsdpGroup = new(IPAddress.Parse("239.255.255.250"), 1900);

        /// <summary>
        /// Asks the local network for an Internet Gateway Device until one answers or the token is
        /// cancelled.
        /// </summary>
        public async Task<NatDevice> DiscoverDeviceAsync(PortMapper portMapper, CancellationTokenSource cancellationTokenSource)
        {
            var token = cancellationTokenSource.Token;
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            var search = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\n" +
                "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n");
            try
            {
                while (true)
                {
                    await udp.SendAsync(search, SsdpGroup, token);
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
                    wait.CancelAfter(1000);
                    try
                    {
                        var reply = await udp.ReceiveAsync(wait.Token);
                        var location = Regex.Match(Encoding.ASCII.GetString(reply.Buffer), @"^LOCATION:\s*(\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                        if (location.Success && await NatDevice.FromDescriptionAsync(new Uri(location.Groups[1].Value), token) is { } device)
                            return device;
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException)
            {
                throw new NatDeviceNotFoundException();
            }
        }
    }

    public class NatDevice
    {
        private static readonly HttpClient Http = new();
        private readonly Uri controlUrl;
        private readonly string serviceType;
        private readonly IPAddress localAddress;

        private NatDevice(Uri controlUrl, string serviceType, IPAddress localAddress)
        {
            this.controlUrl = controlUrl;
            this.serviceType = serviceType;
            this.localAddress = localAddress;
        }

        /// <summary>
        /// Reads the device description and picks its WAN IP (or PPP) connection service.
        /// </summary>
        internal static async Task<NatDevice> FromDescriptionAsync(Uri location, CancellationToken token)
        {
            var description = XDocument.Parse(await Http.GetStringAsync(location, token));
            var service = description.Descendants().Where(e => e.Name.LocalName == "service")
                .FirstOrDefault(s => s.Elements().Any(e => e.Name.LocalName == "serviceType" && (e.Value.Contains(":WANIPConnection:") || e.Value.Contains(":WANPPPConnection:"))));
            if (service == null)
                return null;
            string Value(string name) => service.Elements().First(e => e.Name.LocalName == name).Value.Trim();

            using var probe = new UdpClient(location.Host, location.Port);
            return new NatDevice(new Uri(location, Value("controlURL")), Value("serviceType"), ((IPEndPoint)probe.Client.LocalEndPoint!).Address);
        }

        public Task CreatePortMapAsync(Mapping mapping) => CallAsync("AddPortMapping",
            ("NewRemoteHost", ""), ("NewExternalPort", mapping.PublicPort.ToString()), ("NewProtocol", ProtocolName(mapping.Protocol)),
            ("NewInternalPort", mapping.PrivatePort.ToString()), ("NewInternalClient", localAddress.ToString()), ("NewEnabled", "1"),
            ("NewPortMappingDescription", mapping.Description ?? ""), ("NewLeaseDuration", mapping.Lifetime.ToString()));

        public Task DeletePortMapAsync(Mapping mapping) => CallAsync("DeletePortMapping",
            ("NewRemoteHost", ""), ("NewExternalPort", mapping.PublicPort.ToString()), ("NewProtocol", ProtocolName(mapping.Protocol)));

        /// <summary>
        /// The mapping of that public port, or null when the device has none.
        /// </summary>
        public async Task<Mapping> GetSpecificMappingAsync(PortProtocol protocol, int port)
        {
            try
            {
                var reply = await CallAsync("GetSpecificPortMappingEntry", ("NewRemoteHost", ""), ("NewExternalPort", port.ToString()), ("NewProtocol", ProtocolName(protocol)));
                return new Mapping(protocol, int.Parse(reply["NewInternalPort"]), port, int.Parse(reply["NewLeaseDuration"]), reply["NewPortMappingDescription"]);
            }
            catch (MappingException ex) when (ex.ErrorCode == 714)
            {
                return null;
            }
        }

        public async Task<IEnumerable<Mapping>> GetAllMappingsAsync()
        {
            var mappings = new List<Mapping>();
            try
            {
                for (int index = 0; ; index++)
                {
                    var reply = await CallAsync("GetGenericPortMappingEntry", ("NewPortMappingIndex", index.ToString()));
                    mappings.Add(new Mapping(reply["NewProtocol"] == "UDP" ? PortProtocol.UDP : PortProtocol.TCP, int.Parse(reply["NewInternalPort"]),
                        int.Parse(reply["NewExternalPort"]), int.Parse(reply["NewLeaseDuration"]), reply["NewPortMappingDescription"]));
                }
            }
            catch (MappingException ex) when (ex.ErrorCode is 713 or 714)
            {
                // The device answers past the last entry with an invalid index error.
            }
            return mappings;
        }

        private static string ProtocolName(PortProtocol protocol) => protocol == PortProtocol.UDP ? "UDP" : "TCP";

        /// <summary>
        /// Sends one SOAP action and returns the reply's arguments by name; a SOAP fault becomes a
        /// MappingException with the UPnP error code.
        /// </summary>
        private async Task<Dictionary<string, string>> CallAsync(string action, params (string Name, string Value)[] arguments)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace service = serviceType;
            var envelope = new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap),
                new XAttribute(soap + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
                new XElement(soap + "Body", new XElement(service + action, new XAttribute(XNamespace.Xmlns + "u", service),
                    arguments.Select(a => new XElement(a.Name, a.Value))))));
            using var request = new HttpRequestMessage(HttpMethod.Post, controlUrl)
            {
                Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
            };
            request.Headers.Add("SOAPAction", $"\"{serviceType}#{action}\"");
            using var response = await Http.SendAsync(request);
            var reply = XDocument.Parse(await response.Content.ReadAsStringAsync());
            if (!response.IsSuccessStatusCode)
            {
                var error = reply.Descendants().Where(e => e.Name.LocalName == "UPnPError").Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
                throw new MappingException(int.TryParse(error.GetValueOrDefault("errorCode"), out var code) ? code : (int)response.StatusCode, error.GetValueOrDefault("errorDescription") ?? response.ReasonPhrase);
            }
            return reply.Descendants().First(e => e.Name.LocalName == action + "Response").Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
        }
    }
}
