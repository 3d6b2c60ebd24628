using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace ModuleShared
{
    /// <summary>
    /// Describes a port the server's container must forward and that integrations
    /// (reverse proxy, firewall, external routing) may need to be aware of.
    /// Port lists support hierarchical nesting: a child's <see cref="Offset"/> is
    /// added to its parent's resolved port, so changing the base port automatically
    /// shifts every dependent port (e.g. Port+5 for SteamQuery).
    /// </summary>
    public class PortRequirement
    {
        /// <summary>
        /// Backing value for a top-level port only; once Parent is set, the getter ignores it and
        /// the setter's value is never read.
        /// </summary>
        private int _port;

        /// <summary>
        /// Default config node path for port lists.
        /// </summary>
        public const string DefaultPortListNode = "GenericModule.App.Ports";

        /// <summary>
        /// Default separator between first and last port in a numeric range display.
        /// </summary>
        public const string DefaultRangeSeparator = "-";

        /// <summary>
        /// The port itself. This is the single source of truth; all children derive
        /// from it. Setting this value shifts every dependent port automatically.
        /// </summary>
        public int Port
        {
            // Resolves recursively up the parent chain, so a child with Offset 5 under a root at
            // 27015 reports 27020, and a grandchild with Offset 1 reports 27021.
            get => Parent is null ? _port : Parent.Port + Offset;
            set => _port = value;
        }

        /// <summary>
        /// Offset added to the parent's resolved <see cref="Port"/>.
        /// A value of 0 means the port is at the same level as its parent.
        /// </summary>
        public int Offset { get; set; } = 0;

        /// <summary>
        /// Optional override for the minimum ports that must be listening for the server to be considered started.
        /// When 0, the effective value is derived from <see cref="Range"/>.
        /// Example: Range 3, MinListening 1 — the server may start with any 1 of the 3 ports in the block opened
        /// (others open later when the feature they belong to becomes active).
        /// </summary>
        public int MinListening { get; set; } = 0;

        /// <summary>
        /// Stable identifier used to scope resolved config UI strings, e.g. 
        /// settings.RCON.Ports.$QueryPort.Description. Must be unique within a
        /// port list and should not change once in use.
        /// </summary>
        public string Ref { get; set; }

        /// <summary>
        /// Human readable name for the port, used as a fallback when no
        /// UI localisation override is resolved.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// If true, the port will not be open when the server starts.
        /// </summary>
        public bool IsDelayedOpen { get; set; } = false;

        /// <summary>
        /// If true, the panel will flag configured ports bind to that are not exposed by this port definition.
        /// </summary>
        public bool Hidden { get; set; } = false;

        /// <summary>
        /// Ports that sit close to this one (for example a query port that is
        /// normally Port+5). Each child is rendered beneath its parent in the UI
        /// and its effective port is derived from the parent.
        /// </summary>
        public List<PortRequirement> ChildPorts { get; set; } = null;

        /// <summary>Config node path this port list lives at, e.g. GenericModule.Robocraft.Ports.ListenPort.</summary>
        [JsonIgnore]
        public string Node { get; set; }

        /// <summary>
        /// Indicates whether the port is required for the instance to start.
        /// </summary>
        public bool Required { get; set; }

        /// <summary>
        /// Human description of what the port is used for. Surfaced as
        /// hover/help text and exposed to the reverse proxy integration.
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Protocol(s) the port uses.
        /// </summary>
        public PortProtocol Protocol { get; set; } = PortProtocol.Both;

        /// <summary>
        /// The contiguous number of ports starting at <see cref="Port"/> that form
        /// this requirement block. A range of 1 means a single port. Values of 0 or
        /// less are treated as 1. Size it to the actual block the server needs open
        /// (e.g. 8 for a block of base, query, rcon and a steam peer range).
        /// </summary>
        public int Range { get; set; } = 1;

        /// <summary>
        /// Separator between first and last port in range summaries.
        /// </summary>
        public string RangeSeparator { get; set; } = DefaultRangeSeparator;

        /// <summary>
        /// The direct parent port requirement, or null for a top-level port.
        /// </summary>
        [JsonIgnore]
        public PortRequirement Parent { get; set; } = null;

        /// <summary>
        /// Recursively wires each child's Parent back-reference. Call once after a
        /// port list is constructed or deserialised.
        /// </summary>
        public void LinkChildren()
        {
            // A null child list is a valid leaf, not an error.
            if (ChildPorts is null)
            {
                return;
            }

            foreach (PortRequirement child in ChildPorts)
            {
                // Parent must be wired before recursing so the grandchildren's Port resolves
                // through this node.
                child.Parent = this;
                child.LinkChildren();
            }
        }

        /// <summary>
        /// Links every port requirement (and its descendants) in the collection.
        /// </summary>
        public static void LinkAll(IEnumerable<PortRequirement> ports)
        {
            foreach (PortRequirement p in ports)
            {
                // Null entries in the list are skipped rather than throwing.
                p?.LinkChildren();
            }
        }

        /// <summary>
        /// Resolves the localisation key (node path) for a port requirement's text
        /// fields, scoped by its stable <paramref name="ref"/>, e.g
        /// RefNode(null, "QueryPort") -> "GenericModule.App.Ports.$QueryPort" and
        /// ResolvedValue(RefNode(null, "QueryPort"), "%DESCRIPTION%"). A null
        /// node uses <see cref="DefaultPortListNode"/>.
        /// </summary>
        public static string RefNode(string portListNode, string @ref) => $"{portListNode ?? DefaultPortListNode}.${@ref}";

        /// <summary>Prefix for parameterised strings, e.g. RefNodePrefix(null) + "%REF%.%DESCRIPTION%".</summary>
        public static string RefNodePrefix(string portListNode) => $"{portListNode ?? DefaultPortListNode}.$";

        /// <summary>
        /// Last port in the block: <see cref="Port"/> + max(1, <see cref="Range"/>) - 1.
        /// </summary>
        public static int LastPort(int port, int range) => port + (range < 1 ? 1 : range) - 1;

        /// <summary>
        /// Formats a port block for display: single port when the range is 1, otherwise "first-last".
        /// </summary>
        public static string Span(int port, int range, string separator = DefaultRangeSeparator)
        {
            int last = LastPort(port, range);
            // A range of 0, 1 or a negative value gives last equal to port, so only the single
            // number is shown; port 27015 with range 3 gives "27015-27017".
            return last <= port ? $"{port}" : $"{port}{separator ?? DefaultRangeSeparator}{last}";
        }

        /// <summary>
        /// Flattens parent/child structured ports into one step (parent then children).
        /// </summary>
        public static IEnumerable<PortRequirement> Flatten(IEnumerable<PortRequirement> ports)
        {
            // Children are flattened the same way, so grandchildren are yielded after their parent.
            foreach (var p in ports)
            {
                if (p is null) continue;

                yield return p;

                if (p.ChildPorts is not null)
                {
                    foreach (var child in Flatten(p.ChildPorts))
                    {
                        if (child is not null)
                            yield return child;
                    }
                }
            }
        }

        /// <summary>
        /// Newtonsoft invokes this after deserialising, so children read from JSON get their Parent
        /// and therefore a derived Port without a separate LinkChildren call.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext _) => LinkChildren();

        /// <summary>
        /// Only top-level ports have an independent user/level-configurable <see cref="Port"/>;
        /// child ports are derived from their Parent. Used to omit <c>Port</c> from JSON for children.
        /// </summary>
        public bool ShouldSerializePort() => Parent is null;

        /// <summary>
        /// The minimum number of ports in the block that must be listening before
        /// the server is considered started. When unset, derived from <see cref="Range"/>.
        /// </summary>
        [JsonIgnore]
        public int EffectiveMinListening =>
            MinListening <= 0 ? Math.Max(1, Range) : Math.Min(MinListening, Math.Max(1, Range));

        /// <summary>
        /// Converts a legacy ProvisionSettingInfo into a PortRequirement. Used
        /// as an interim path while provisioners migrate off ProvisionSettingInfo.
        /// </summary>
        public static PortRequirement FromProvisionSetting(ProvisionSettingInfo p) =>
            new PortRequirement
            {
                Description = p.Description,
                Node = p.Node,
                Protocol = PortProtocolHelper.FromFieldType(p.CustomFieldType),
                Ref = p.Node,
                Name = p.Node,
                Port = (p.DefaultValue as int?) ?? 0,
                Range = p.ValueRange,
                MinListening = p.MinListening
            };

        /// <inheritdoc />
        public override string ToString() => $"{Name} ({Protocol})";

        /// <summary>
        /// Links the list and removes duplicate refs: childless entries whose ref is already used by a
        /// child port are dropped, and only the first entry for each ref is kept.
        /// </summary>
        public static List<PortRequirement> Normalize(IEnumerable<PortRequirement> ports)
        {
            // The input is materialised once because it is walked twice, first for child refs and
            // then for filtering.
            var list = ports.ToList();

            // Linking first makes child Port values resolve from their parents in the returned
            // list.
            LinkAll(list);

            // Refs are matched case-insensitively, so "QueryPort" and "queryport" count as the
            // same ref.
            var childRefs = list
                .Where(p => p.ChildPorts is { Count: > 0 })
                .SelectMany(p => p.ChildPorts)
                .Select(c => c.Ref)
                .Where(r => !string.IsNullOrEmpty(r))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            List<PortRequirement> normalized = [];
            HashSet<string> seenRefs = new(StringComparer.OrdinalIgnoreCase);

            foreach (PortRequirement p in list)
            {
                // Only childless entries can be dropped as a duplicate of a child ref; an entry
                // that owns children is always considered.
                bool isLevelRoot = p.ChildPorts == null || p.ChildPorts.Count == 0;
                if (isLevelRoot && !string.IsNullOrEmpty(p.Ref) && childRefs.Contains(p.Ref))
                {
                    continue;
                }

                // Entries without a ref are always kept; among entries that share a ref, the first
                // in input order wins.
                if (string.IsNullOrEmpty(p.Ref) || seenRefs.Add(p.Ref))
                {
                    normalized.Add(p);
                }
            }

            return normalized;
        }
    }
}
