/*
 * Decides whether two listening addresses would clash on one port, and formats addresses for use
 * as a URI host. CollidesWith treats equal addresses, or a wildcard of either family on either
 * side, as a clash; its string overload parses first. ToUriHost brackets only IPv6 literals, and
 * its IPAddress overload goes through the string form.
 */
using System.Net;
using System.Net.Sockets;

namespace ModuleShared;

public static class IPAddressExtensions
{
    /// <summary>
    /// Checks if two IP addresses would both be able to listen to "the same port"
    /// as in, if you listened on two ports (from different addresses) would you
    /// get shared traffic, or would they clash.
    ///
    /// Essentially covers when self is `Any` or `IPvAny`.
    /// </summary>
    /// <param name="self"></param>
    /// <param name="other"></param>
    /// <returns></returns>
    public static bool CollidesWith(this IPAddress self, IPAddress other)
    {
        // If either address is null they do not collide,
        // or rather the question can not be answered.
        if (self == null || other == null)
        {
            return false;
        }

        // If the addresses are the same they are the same listener.
        if (self.Equals(other))
        {
            return true;
        }

        // If either address represents "everything"
        // then they collide.
        if (self.Equals(IPAddress.Any) || self.Equals(IPAddress.IPv6Any))
        {
            return true;
        }

        if (other.Equals(IPAddress.Any) || other.Equals(IPAddress.IPv6Any))
        {
            return true;
        }

        // Cross-address-family comparisons:
        // Not really meaningful / cannot occur with current model
        return false;
    }

    public static bool CollidesWith(this IPAddress self, string other)
    {
        // A string that does not parse never collides, because TryParse fails before the
        // comparison runs.
        return IPAddress.TryParse(other, out var otherAddress) &&
               CollidesWith(self, otherAddress);
    }

    public static string ToUriHost(this string address)
    {
        if (!IPAddress.TryParse(address, out var ip))
        {
            return address;
        }

        // Only IPv6 needs brackets so that a port can follow. It is written in its parsed,
        // compressed form, so 0:0:0:0:0:0:0:1 becomes [::1]; IPv4 and host names come back
        // unchanged.
        return ip.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{ip}]" : address;
    }

    public static string ToUriHost(this IPAddress address)
    {
        // A null address yields an empty string rather than null.
        return address?.ToString().ToUriHost() ?? "";
    }
}
