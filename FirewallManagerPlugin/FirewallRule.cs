/*
 * Describes one port rule as a protocol, a start port and a count of consecutive ports, with value
 * equality over protocol, port, range and comment. Ipprotocol and RuleId take no part in Equals or
 * GetHashCode, so rules differing only in them compare equal.
 */
using InstanceManagerPlugin;
using ModuleShared;
using System;
using System.Collections.Generic;

namespace FirewallManagerPlugin
{
    public class FirewallRule : IEquatable<FirewallRule>
    {
        public FirewallRule() { }

        public FirewallRule(
            PortProtocol protocol,
            int port,
            NetProtocol ipprotocol = NetProtocol.IPv4,
            string comment = "",
            string ruleid = "",
            int range = 1)
        {
            Protocol = protocol;
            Port = port;
            // Only this constructor clamps; the Range setter does not, so a deserialized rule can
            // hold 0 or a negative value.
            Range = range < 1 ? 1 : range;
            Ipprotocol = ipprotocol;
            Comment = comment;
            RuleId = ruleid;
        }

        public PortProtocol Protocol { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Port 27015 with Range 2 gives 27016; Range 0 or below yields Port itself.
        /// </summary>
        public int EndPort => Port + Math.Max(1, Range) - 1;
        public int Range { get; set; } = 1;
        public NetProtocol Ipprotocol { get; set; }
        public string Comment { get; set; }
        public string RuleId { get; set; }

        public override bool Equals(object obj)
        {
            // A null or a non-FirewallRule object becomes null here, which the typed Equals
            // rejects.
            return Equals(obj as FirewallRule);
        }

        public bool Equals(FirewallRule other)
        {
            return other is not null &&
                   Protocol == other.Protocol &&
                   Port == other.Port &&
                   Range == other.Range &&
                   Comment == other.Comment;
        }

        public override int GetHashCode()
        {
            // Mixes the same four fields Equals compares, so rules that are equal always hash
            // equally.
            int hashCode = 414838105;
            hashCode = hashCode * -1521134295 + Protocol.GetHashCode();
            hashCode = hashCode * -1521134295 + Port.GetHashCode();
            hashCode = hashCode * -1521134295 + Range.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Comment);
            return hashCode;
        }

        public override string ToString()
        {
            // A rule for Port 27015 with Range 2 and comment "x" prints as "27015-27016/TCP (IPv4)
            // - x".
            var portPart = Range > 1 ? $"{Port}-{EndPort}" : Port.ToString();
            return $"{portPart}/{Protocol} ({Ipprotocol})" +
                   (string.IsNullOrWhiteSpace(Comment) ? "" : $" - {Comment}");
        }

        public static bool operator ==(FirewallRule left, FirewallRule right)
        {
            // The default comparer treats two nulls as equal and one null as unequal, and
            // otherwise calls the typed Equals.
            return EqualityComparer<FirewallRule>.Default.Equals(left, right);
        }

        public static bool operator !=(FirewallRule left, FirewallRule right)
        {
            return !(left == right);
        }
    }
}
