using InstanceManagerPlugin;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FirewallManagerPlugin
{
    /// <summary>
    /// Converts the desired state (port usages across instances) into firewall add/remove
    /// operations. Each desired port is stamped with the comment
    /// "AMP:&lt;instanceName&gt;:&lt;provisionNode&gt;" so that rules can be compared by owner.
    /// </summary>
    public static class FirewallRuleSync
    {
        /// <summary>
        /// Computes the add/remove plan needed to make <paramref name="existingRules"/>
        /// cover exactly the <paramref name="desiredUsages"/>, expanding ranged usages into
        /// single ports and grouping adjacent ports back into ranges.
        /// </summary>
        public static Plan ComputePlan(
            IEnumerable<FirewallRule> existingRules,
            IEnumerable<PortUsage> desiredUsages,
            bool supportsNativePortRanges,
            bool supportsBothProtocolsInSingleRule)
        {
            ArgumentNullException.ThrowIfNull(existingRules, nameof(existingRules));
            ArgumentNullException.ThrowIfNull(desiredUsages, nameof(desiredUsages));

            // Copied to a list so the Both expansion below can edit it without touching the
            // caller's sequence.
            var usages = desiredUsages.ToList();

            // Some firewalls only support one protocol per rule, so expand Both.
            if (!supportsBothProtocolsInSingleRule)
            {
                // Snapshot taken before RemoveAll, since the removal would otherwise empty the
                // sequence being read.
                var bothUsages = usages.Where(r => r.Protocol == PortProtocol.Both).ToList();
                usages.RemoveAll(r => r.Protocol == PortProtocol.Both);
                foreach (var both in bothUsages)
                {
                    var tcp = both.Clone();
                    tcp.Protocol = PortProtocol.TCP;
                    var udp = both.Clone();
                    udp.Protocol = PortProtocol.UDP;
                    usages.Add(tcp);
                    usages.Add(udp);
                }
            }

            var existing = existingRules.ToList();

            // Atoms compare by protocol, port and comment, so the same port owned by another
            // instance or node is a different atom and is added or removed separately.
            var desiredAtoms = usages.SelectMany(ExpandUsage).Distinct().ToHashSet();
            // Existing atoms absent from the desired set; only these make a rule a removal
            // candidate.
            var unwantedAtoms = existing
                .SelectMany(ExpandRule)
                .Where(a => !desiredAtoms.Contains(a))
                .ToHashSet();

            // Flag each existing rule that covers any unwanted atom.
            var removalFlags = existing
                .Select(r => ExpandRule(r).Any(unwantedAtoms.Contains))
                .ToList();
            // A whole rule is removed if any port it covers is unwanted. For a rule 8000-8004
            // where only 8004 is unwanted, all five ports are dropped and any still-desired ones
            // re-enter through remainingAtoms.
            var rulesToRemove = existing.Where((_, i) => removalFlags[i]).ToList();

            var survivingAtoms = existing
                .Where((_, i) => !removalFlags[i])
                .SelectMany(ExpandRule)
                .ToHashSet();

            // Desired ports not covered by a kept rule; removed rules do not count, which is what
            // re-adds the desired parts of a dropped range.
            var remainingAtoms = desiredAtoms.Where(a => !survivingAtoms.Contains(a)).ToList();
            var rulesToAdd = GroupIntoRules(remainingAtoms).ToList();

            // Firewalls without native port ranges: split any ranges back to single-port rules.
            if (!supportsNativePortRanges)
            {
                // Removal lists are also split, so a stored range 8000-8002 is removed as three
                // single-port rules.
                rulesToAdd = rulesToAdd.SelectMany(ExpandToSingles).ToList();
                rulesToRemove = rulesToRemove.SelectMany(ExpandToSingles).ToList();
            }

            return new Plan
            {
                RulesToAdd = rulesToAdd,
                RulesToRemove = rulesToRemove,
            };
        }

        /// <summary>
        /// Expands a <see cref="PortUsage"/> into one atom per port the usage claims, so the
        /// diff algorithm can work on individual port-level facts.
        /// </summary>
        internal static IEnumerable<PortAtom> ExpandUsage(PortUsage p)
        {
            var range = Math.Max(1, p.Range);
            // This comment string is the ownership key; an existing rule only matches when its
            // comment is exactly this text.
            var comment = $"AMP:{p.ByInstance.InstanceName}:{p.ProvisionNodeName}";

            for (int i = 0; i < range; i++)
            {
                yield return new PortAtom(
                    Protocol: p.Protocol,
                    Port: p.PortNumber + i,
                    Comment: comment);
            }
        }

        /// <summary>
        /// Expands a <see cref="FirewallRule"/> into one atom per port it covers, so the
        /// diff algorithm can compare existing firewall rules against the desired state at
        /// the individual-port level regardless of any pre-existing rule being a range.
        /// </summary>
        internal static IEnumerable<PortAtom> ExpandRule(FirewallRule r)
        {
            // Matches the single-port fallback of EndPort so a rule with a range of 0 still yields
            // one atom.
            var range = Math.Max(1, r.Range);
            for (int i = 0; i < range; i++)
            {
                yield return new PortAtom(
                    Protocol: r.Protocol,
                    Port: r.Port + i,
                    Comment: r.Comment);
            }
        }

        /// <summary>
        /// Merges runs of consecutive ports that share a protocol and comment back into
        /// single rules with Range set to the run length.
        /// </summary>
        internal static IEnumerable<FirewallRule> GroupIntoRules(IEnumerable<PortAtom> atoms)
        {
            // Runs never merge across protocol or owner, even when ports are adjacent.
            var groups = atoms.GroupBy(a => (a.Protocol, a.Comment));
            foreach (var grp in groups)
            {
                // Sorting makes runs detectable by comparing each port with the previous one.
                var ordered = grp.OrderBy(a => a.Port).ToList();
                int i = 0;
                while (i < ordered.Count)
                {
                    var start = ordered[i].Port;
                    int j = i;
                    // Extends the run while ports are consecutive: 10, 11, 12, 20 gives 10-12 with
                    // length 3, then 20 with length 1.
                    while (j + 1 < ordered.Count && ordered[j + 1].Port == ordered[j].Port + 1)
                    {
                        j++;
                    }

                    var rangeLen = ordered[j].Port - start + 1;
                    yield return new FirewallRule(
                        protocol: grp.Key.Protocol,
                        port: start,
                        ipprotocol: NetProtocol.IPv4,
                        comment: grp.Key.Comment,
                        ruleid: "",
                        range: rangeLen);
                    // Continues after the run, so each atom lands in exactly one rule.
                    i = j + 1;
                }
            }
        }

        private static IEnumerable<FirewallRule> ExpandToSingles(FirewallRule r)
        {
            var range = Math.Max(1, r.Range);
            for (int i = 0; i < range; i++)
            {
                // Keeps the original IP protocol and RuleId on every single-port rule.
                yield return new FirewallRule(r.Protocol, r.Port + i, r.Ipprotocol, r.Comment, r.RuleId, 1);
            }
        }

        /// <summary>
        /// Result of a sync computation: which firewall rules to add, which to remove.
        /// </summary>
        public sealed class Plan
        {
            /// <summary>
            /// Rules to add to the firewall. May use Range &gt; 1 for firewalls that support
            /// native port ranges; otherwise ranges are pre-expanded here.
            /// </summary>
            public List<FirewallRule> RulesToAdd { get; init; } = [];

            /// <summary>
            /// Existing firewall rules that cover ports no longer desired.
            /// </summary>
            public List<FirewallRule> RulesToRemove { get; init; } = [];
        }

        /// <summary>
        /// Representation of a single port-level firewall fact: one protocol,
        /// one port, one comment. Used internally by <see cref="ComputePlan"/> to compare
        /// desired state against existing rules regardless of how they are grouped into ranges.
        /// </summary>
        internal readonly record struct PortAtom(
            PortProtocol Protocol,
            int Port,
            string Comment);
    }
}
