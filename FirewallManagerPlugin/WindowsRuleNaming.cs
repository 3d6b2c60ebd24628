using ModuleShared;

namespace FirewallManagerPlugin
{
    public static class WindowsRuleNaming
    {
        public const char Separator = '/';

        public static string Encode(PortProtocol protocol, int port, int range, string comment)
        {
            int normalizedRange = System.Math.Max(1, range);
            string localPorts = normalizedRange > 1
                ? $"{port}-{port + normalizedRange - 1}"
                : port.ToString();
            return Encode(protocol, localPorts, comment);
        }

        public static string Encode(PortProtocol protocol, string localPorts, string comment)
        {
            // For example, "web/TCP/80-82". The protocol and ports come last, so the comment may
            // itself hold the separator.
            return $"{comment}{Separator}{protocol}{Separator}{localPorts}";
        }

        public static string Encode(FirewallRule rule)
        {
            return Encode(rule.Protocol, rule.Port, rule.Range, rule.Comment);
        }

        // Returns false for a name AMP did not write, in which case the rule is left as the
        // operating system presents it rather than guessed at.
        public static bool TryDecode(string? name, out string comment, out PortProtocol protocol)
        {
            comment = name;
            protocol = PortProtocol.TCP;

            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // The search runs from the end so that separators inside the comment are left alone. A
            // protocol separator at index 0 means an empty comment, as Encode writes it.
            int portsStart = name.LastIndexOf(Separator);
            if (portsStart <= 0)
            {
                return false;
            }

            int protocolStart = name.LastIndexOf(Separator, portsStart - 1);
            if (protocolStart < 0)
            {
                return false;
            }

            // The match is case-sensitive, so it only accepts exactly what Encode writes. The
            // ports part is never checked.
            if (!System.Enum.TryParse(name[(protocolStart + 1)..portsStart], ignoreCase: false, out protocol))
            {
                return false;
            }

            comment = name[..protocolStart];
            return true;
        }
    }
}
