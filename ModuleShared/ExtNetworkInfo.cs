/*
 * Finds the machine's public IPv4 address by asking HTTP echo services, then uses it and
 * trace-route output to judge how the host reaches the internet. TryGetExternalIP runs every fetch
 * under one lock and keeps the first address that parses in static fields. After a round in which
 * every service fails, it makes no new attempt for five seconds and returns IPAddress.None
 * meanwhile. IsDirectConnection compares that address with the addresses DNS lists for the local
 * host name. IsBehindCGNAT runs the platform's trace tool for four hops and checks every IPv4
 * address it prints against the carrier-grade NAT block.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ModuleShared;

public static class ExtNetworkInfo
{
    private static IPAddress? CachedExternalIP = null;
    private static bool AttemptedExtIPFetch = false;

    private static DateTime? ExtIPLastRefreshed = DateTime.UtcNow.AddDays(-1);
    private static readonly TimeSpan ExtIPRefreshInterval = TimeSpan.FromHours(1);
    private static readonly object IPFetchLock = new object();
    private static DateTime? LastFailedIPFetch = null;

    private static readonly string[] ipv4resolvers = new[]
    {
        "https://api.ipify.org/",
        "https://v4.ident.me/"
    };

    /// <summary>
    /// The two-second timeout bounds each request, so a round in which both services fail holds the
    /// lock, and every waiting caller, for about four seconds.
    /// </summary>
    private static readonly System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient()
    {
        Timeout = TimeSpan.FromSeconds(2)
    };


    public static IPAddress TryGetExternalIP()
    {
        // Concurrent callers queue here instead of each sending requests; a caller that waited
        // sees the address stored by the one before it.
        lock (IPFetchLock)
        {
            if (CachedExternalIP != null && ExtIPLastRefreshed != null)
            {
                if (ExtIPLastRefreshed.Value.Add(ExtIPRefreshInterval) > DateTime.UtcNow)
                    return CachedExternalIP;
            }
            // For example, after a failed round at time t, a call at t+3s returns IPAddress.None
            // without any request, and a call at t+6s tries the services again.
            bool fetchDisabled = LastFailedIPFetch != null && DateTime.UtcNow.Subtract(LastFailedIPFetch.Value).TotalSeconds < 5;
            if (CachedExternalIP == null && !fetchDisabled)
            {
                if (!AttemptedExtIPFetch)
                    AttemptedExtIPFetch = true;
                foreach (var resolver in ipv4resolvers)
                {
                    try
                    {
                        // Blocks synchronously; a timeout or HTTP error is swallowed by the empty
                        // catch and the next service is tried.
                        string retStr = httpClient.GetStringAsync(resolver).UnwrapTask();

                        // A reply that does not parse as an address also falls through to the next
                        // service.
                        if (IPAddress.TryParse(retStr, out IPAddress? address))
                        {
                            CachedExternalIP = address;
                            ExtIPLastRefreshed = DateTime.UtcNow;
                            LastFailedIPFetch = null;
                            return CachedExternalIP;
                        }
                    }
                    catch { }
                }
                LastFailedIPFetch = DateTime.UtcNow;
                return IPAddress.None;
            }
            return CachedExternalIP ?? IPAddress.None;
        }
    }

    public static bool IsDirectConnection
    {
        get
        {
            var extIP = TryGetExternalIP();
            // Failure comes back as the shared IPAddress.None instance, so this reference
            // comparison recognises it.
            if (extIP == IPAddress.None)
                return false;
            // The result is true only when the public address is one of the addresses DNS reports
            // for this host's own name.
            IPAddress[] localIPs = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            return Array.Exists(localIPs, ip => ip.Equals(extIP));
        }
    }

    private static bool IsCGNATIP(IPAddress? address)
    {
        if (address == null)
            return false;
        if (address.AddressFamily != AddressFamily.InterNetwork)
            return false;

        byte[] bytes = address.GetAddressBytes();
        // CGNAT range: 100.64.0.0 – 100.127.255.255
        return bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127;
    }

    public static async Task<bool> IsBehindCGNAT()
    {
        string target = "8.8.8.8";
        // Both command lines limit the trace to IPv4 and four hops; the Windows one also skips
        // name lookups and waits 100 ms per reply.
        string args = OperatingSystem.IsWindows()
            ? $"-d -4 -h 4 -w 100 {target}"
            : $"-m 4 -4 {target}";

        string exeName = OperatingSystem.IsWindows() ? "tracert" : "traceroute";
        // When the tool is not on the path, the answer is false rather than an error.
        string? exePath = Utilities.GetEnvPathContaining(exeName);

        if (exePath == null)
            return false;

        string? output = await Utilities.GetUtilityOutputAsync(exeName, args, "", timeoutMs: 5000);

        if (string.IsNullOrWhiteSpace(output))
            return false;

        // Only dotted four-number text is picked up, including the target address itself, which
        // lies outside the CGNAT block.
        var matches = Regex.Matches(output, @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b");
        var ips = matches.Select(m => IPAddress.Parse(m.Value));

        return ips.Any(IsCGNATIP);
    }

}
