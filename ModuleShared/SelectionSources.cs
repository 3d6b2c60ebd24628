using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ModuleShared;

public static class SelectionSources
{
    /// <summary>
    /// Provides a dictionary of available IPv4 addresses from all network interfaces,
    /// with a fallback 0.0.0.0.
    /// </summary>
    public static IDictionary<string, string> IPSelectionSource(object context, IApplicationWrapper app)
    {
        var list = SpecificIPSelectionSource(null, null);
        list[IPAddress.Any.ToString()] = "0.0.0.0 (Any IPv4 Address)";
        return list;
    }

    /// <summary>
    /// Provides a dictionary of available IPv4 and IPv6 addresses from all network interfaces, with fallbacks :: and 0.0.0.0
    /// </summary>
    public static IDictionary<string, string> IPSelectionSourcev6(object context, IApplicationWrapper app)
    {
        var list = NetworkInterface
            .GetAllNetworkInterfaces()
            .Select(i =>
            {
                // Both families are kept here, but 169.254.* and IPv6 link-local addresses are
                // skipped. Loopback addresses stay and are labelled rather than named after the
                // interface.
                return i.GetIPProperties()
                    .UnicastAddresses.Where(a => (a.Address.AddressFamily == AddressFamily.InterNetwork || a.Address.AddressFamily == AddressFamily.InterNetworkV6) && !a.Address.ToString().StartsWith("169.254")  && !a.Address.IsIPv6LinkLocal)
                    .Select(a =>
                    {
                        var address = a.Address.ToString();
                        var displayName = $"{a.Address} ({(IPAddress.IsLoopback(a.Address) ? ("Loopback (" + (a.Address.AddressFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6") + ")") : i.Description)})";
                        return new { Address = address, Name = displayName };
                    });
            })
            .Where(c => c.Any())
            .SelectMany(c => c)
            .GroupBy(c => c.Address)
            .Select(c => c.First())
            .ToDictionary(a => a.Address, a => a.Name);
        // The wildcard entries are always added last, so they are present even when no interface
        // reports a usable address.
        list[IPAddress.IPv6Any.ToString()] = ":: (Any IPv6 Address)";
        list[IPAddress.Any.ToString()] = "0.0.0.0 (Any IPv4 Address)";
        return list;
    }

    /// <summary>
    /// Provides a dictionary of available IPv4 addresses from all network interfaces. Excludes 169.254.* addresses.
    /// </summary>
    public static IDictionary<string, string> SpecificIPSelectionSource(object context, IApplicationWrapper app)
    {
        var list = NetworkInterface
            .GetAllNetworkInterfaces()
            .Select(i =>
            {
                // Only IPv4 passes the family test, so the IPv6 link-local check never removes
                // anything here.
                return i.GetIPProperties()
                    .UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !a.Address.ToString().StartsWith("169.254") && !a.Address.IsIPv6LinkLocal)
                    .Select(a =>
                    {
                        var address = a.Address.ToString();
                        // The label starts with the bare address followed by a space, which is
                        // what DockerIPSelectionSource splits on to read it back.
                        var displayName = $"{a.Address} ({(IPAddress.IsLoopback(a.Address) ? ((a.Address.AddressFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6") + " Loopback") : i.Description)})";
                        return new { Address = address, Name = displayName };
                    });
            })
            .Where(c => c.Any())
            .SelectMany(c => c)
            .GroupBy(c => c.Address)
            .Select(c => c.First())
            .ToDictionary(a => a.Address, a => a.Name);
        return list;
    }


    /// <summary>
    /// Function to convert the current Docker IP address that module binds to in order to find a replacement IP 
    /// that matches the current binding.
    /// </summary>
    /// <param name="currentBinding">The current IP Address the module binds to ,which will be converted to a fallback if it doesnt work, for example a pc has their IP changed</param>
    public static IPAddress DockerIPSelectionSource(IPAddress currentBinding)
    {
        // Wildcard and loopback bindings are valid on any machine and come back unchanged; every
        // other binding is replaced by the first matching interface address.
        if (!currentBinding.Equals(IPAddress.Any) && !currentBinding.Equals(IPAddress.IPv6Any) && !currentBinding.Equals(IPAddress.Loopback) && !currentBinding.Equals(IPAddress.IPv6Loopback))
        {
            // The IPv6 list also holds IPv4 entries and both wildcards, so the family filters
            // below are still needed.
            var list = currentBinding.AddressFamily == AddressFamily.InterNetworkV6 ? IPSelectionSourcev6(null, null) : SpecificIPSelectionSource(null, null);
            //Specifically an IPV4 address, filter based off that
            if (currentBinding.AddressFamily == AddressFamily.InterNetwork)
            {
                // Takes the text before the first space of each label. With the IPv4 list this is
                // always a unicast address; loopback is dropped, so a machine with only loopback
                // returns null.
                var addresses = list.Values
                .Select(v => v.Split(' ')[0])
                .Where(v => IPAddress.TryParse(v, out var address) &&
                            address.AddressFamily == AddressFamily.InterNetwork &&
                            !address.Equals(IPAddress.Loopback))
                .Select(IPAddress.Parse)
                .ToList();
                // Returns the first address in interface enumeration order, which may differ from
                // the old binding's interface. Null when nothing qualifies.
                return addresses.FirstOrDefault();
            }
            //Specifically an IPV6 address, filter based off that.
            if (currentBinding.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // IPv6 loopback and :: are excluded, so the result is a concrete address or null.
                // IPv4 entries in the list fail the family check.
                var addresses = list.Values
                .Select(v => v.Split(' ')[0])
                .Where(v => IPAddress.TryParse(v, out var address) &&
                            address.AddressFamily == AddressFamily.InterNetworkV6 &&
                            !address.Equals(IPAddress.IPv6Loopback) && !address.Equals(IPAddress.IPv6Any))
                .Select(IPAddress.Parse)
                .ToList();
                return addresses.FirstOrDefault();
            }
            // Reached only for families other than IPv4 and IPv6.
            return IPAddress.Any;
        }
        return currentBinding;
    }

    
}
