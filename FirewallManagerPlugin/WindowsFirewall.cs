using InstanceManagerPlugin;
using ModuleShared;
using NetFwTypeLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace FirewallManagerPlugin
{
    public class WindowsFirewall : IFirewallManager
    {
        private readonly IWindowsRuleStore store;

        [SupportedOSPlatform("windows")]
        public WindowsFirewall() : this(new NetFwRuleStore()) { }

        public WindowsFirewall(IWindowsRuleStore store)
        {
            this.store = store;
        }

        public string Name => "Windows Advanced Firewall";

        /// <summary>
        /// Each protocol needs its own rule, so a request for Both is not split here the way
        /// UfwFirewall does it.
        /// </summary>
        public bool SupportsBothProtocolsInSingleRule => false;
        public bool SupportsNativePortRanges => true;

        public Task<ActionResult> AddRule(FirewallRule rule)
        {
            return AddRule(rule.Protocol, rule.Port, rule.Comment, rule.Range);
        }

        public Task<ActionResult> AddRule(PortProtocol Protocol, int Port, string Comment = "", int Range = 1)
        {
            if (!store.IsAvailable)
            {
                return Task.FromResult(ActionResult.FailureReason("The Windows firewall is unavailable."));
            }

            try
            {
                // The Windows firewall writes a port span with a hyphen. For example, 8080 with
                // range 3 becomes "8080-8082".
                int normalizedRange = Range < 1 ? 1 : Range;
                string localPorts = normalizedRange > 1
                    ? $"{Port}-{Port + normalizedRange - 1}"
                    : Port.ToString();

                // The comment rides along in the rule name so that GetFirewallRules can return
                // exactly what AddRule was given.
                string name = WindowsRuleNaming.Encode(Protocol, Port, normalizedRange, Comment);
                store.Add(new WindowsRuleInfo(name, Protocol, localPorts, true, true, null));
                return Task.FromResult(ActionResult.Success);
            }
            catch (Exception ex)
            {
                return Task.FromResult(ActionResult.FailureReason(ex.Message));
            }
        }

        public Task<ActionResult> DeleteRule(FirewallRule rule)
        {
            return DeleteRule(rule.Protocol, rule.Port, rule.Comment, rule.Range, rule.RuleId);
        }

        public Task<ActionResult> DeleteRule(PortProtocol Protocol, int Port, string Comment = "", int Range = 1)
        {
            return DeleteRule(Protocol, Port, Comment, Range, knownName: null);
        }

        private Task<ActionResult> DeleteRule(PortProtocol Protocol, int Port, string Comment, int Range, string? knownName)
        {
            if (!store.IsAvailable)
            {
                return Task.FromResult(ActionResult.FailureReason("The Windows firewall is unavailable."));
            }

            try
            {
                int normalizedRange = Range < 1 ? 1 : Range;
                string? name = knownName;
                // The rules are read once so that the name lookup and the search for rules sharing
                // it both see the same snapshot.
                var rules = store.Enumerate().ToList();

                // The name is only a hint: the rule might have been removed by hand
                // between when it was reported and when it is dealt with.
                if (string.IsNullOrEmpty(name) || !rules.Any(r => r.Name == name))
                {
                    name = FindRuleName(rules, Protocol, Port, normalizedRange, Comment);
                }

                if (name == null)
                {
                    // Nothing to remove, so the outcome is the same: the rule is open no more.
                    return Task.FromResult(ActionResult.Success);
                }

                // The Windows firewall allows several rules with one name, and removing by name
                // may take out any of them.
                var sharing = rules.Where(r => r.Name == name).ToList();
                if (sharing.Count > 1)
                {
                    return Task.FromResult(RemoveFromSharedName(name, sharing, Protocol, Port, normalizedRange));
                }

                store.Remove(name);
                return Task.FromResult(ActionResult.Success);
            }
            catch (Exception ex)
            {
                return Task.FromResult(ActionResult.FailureReason(ex.Message));
            }
        }

        // Whatever else rules sharing a name are for, removing this port must not
        // silently remove theirs.
        private ActionResult RemoveFromSharedName(string name, List<WindowsRuleInfo> sharing, PortProtocol protocol, int port, int range)
        {
            // One rule that cannot be managed blocks the whole operation.
            var foreign = sharing.FirstOrDefault(info => !IsManageable(info));
            if (foreign != null)
            {
                return ActionResult.FailureReason(
                    $"The firewall rule '{name}' shares its name with a rule AMP did not create, so it cannot be removed safely. Rename or remove that rule by hand.");
            }

            // The comment comes from the shared name. If the name does not decode, the whole name
            // becomes the comment.
            WindowsRuleNaming.TryDecode(name, out string comment, out _);

            var kept = sharing.Where(info => !Covers(info, protocol, port, range)).ToList();
            // If no rule matches this exact run, nothing was asked of these rules, so nothing
            // changes.
            if (kept.Count == sharing.Count)
            {
                return ActionResult.FailureReason(
                    $"No firewall rule named '{name}' covers {protocol} {port}+{range}, so nothing was removed.");
            }

            // The rules all passed IsManageable, so Protocol is set. LocalPorts is assumed
            // non-null.
            var revised = kept.Select(info => info with
            {
                Name = WindowsRuleNaming.Encode(info.Protocol!.Value, info.LocalPorts!, comment)
            }).ToList();

            if (revised.Any(info => info.Name == name))
            {
                // An indistinguishable pair cannot be edited one at a time, which is what
                // removing just one of them amounts to.
                return ActionResult.FailureReason(
                    $"The firewall rules named '{name}' are indistinguishable, so the intended one cannot be removed. Remove them by hand.");
            }

            foreach (var info in revised)
            {
                store.Add(info);
            }

            // Remove is called at most once per sharing rule and stops at the first call that
            // removes nothing.
            for (int i = 0; i < sharing.Count && store.Remove(name); i++) { }

            // The store is checked again, because a true result from Remove does not prove the
            // name is gone.
            if (store.Enumerate().Any(r => r.Name == name))
            {
                return ActionResult.FailureReason(
                    $"The firewall rule '{name}' could not be removed. The rules it shared a name with have been renamed and left in place.");
            }

            return ActionResult.Success;
        }

        // A rule we are certain of is one we could have created ourselves: inbound, allow,
        // a known protocol and no program condition. Breaking any one of those is enough
        // to make it something we must not remove.
        private static bool IsManageable(WindowsRuleInfo info)
        {
            return info.IsAllow && info.IsInbound
                && string.IsNullOrWhiteSpace(info.ApplicationName)
                && info.Protocol != null;
        }

        private static bool Covers(WindowsRuleInfo info, PortProtocol protocol, int port, int range)
        {
            // Only an exact contiguous run counts as a match. A rule for 100-105 does not cover a
            // request for 100 with range 3.
            return info.Protocol == protocol
                && SparseRange.TryParse(info.LocalPorts, out var sr)
                && EnumerateContiguousRanges(sr).Any(s => s.start == port && s.range == range);
        }

        private static string? FindRuleName(IEnumerable<WindowsRuleInfo> rules, PortProtocol protocol, int port, int range, string comment)
        {
            // With several matches, the first one in enumeration order wins.
            return ReadRules(rules)
                .Where(r => r.rule.Protocol == protocol && r.rule.Port == port && r.rule.Range == range && r.rule.Comment == comment)
                .Select(r => r.name)
                .FirstOrDefault();
        }

        public IEnumerable<FirewallRule> GetFirewallRules()
        {
            return ReadRules(store.Enumerate()).Select(r => r.rule);
        }

        // Only rules that could have been created here are reported; rules without a port
        // protocol or with unreadable local ports are skipped.
        private static IEnumerable<(string name, FirewallRule rule)> ReadRules(IEnumerable<WindowsRuleInfo> rules)
        {
            // Every rule is reported as IPv4, whatever the rule itself applies to.
            foreach (var info in rules.Where(IsManageable))
            {
                if (!SparseRange.TryParse(info.LocalPorts, out var sr))
                {
                    continue;
                }

                // The rule's own name says what the request was for; otherwise the protocol
                // on the rule itself is used.
                var protocol = WindowsRuleNaming.TryDecode(info.Name, out string comment, out var asRequested)
                    ? asRequested
                    : info.Protocol!.Value;

                // One rule with sparse ports gives one FirewallRule for each run. For example,
                // "80,81,90" gives (80,2) and (90,1).
                foreach (var (start, range) in EnumerateContiguousRanges(sr))
                {
                    yield return (info.Name, new FirewallRule(protocol, start, NetProtocol.IPv4, comment, info.Name, range));
                }
            }
        }

        // Groups the ports of a sparse range into runs of consecutive ports.
        internal static IEnumerable<(int start, int range)> EnumerateContiguousRanges(SparseRange sr)
        {
            int? start = null;
            int prev = 0;
            int range = 0;
            // This expects the ports to come in ascending order. If they are unsorted or repeated,
            // runs get broken up.
            foreach (int port in sr)
            {
                if (start == null)
                {
                    start = port;
                    prev = port;
                    range = 1;
                }
                else if (port == prev + 1)
                {
                    prev = port;
                    range++;
                }
                else
                {
                    yield return (start.Value, range);
                    start = port;
                    prev = port;
                    range = 1;
                }
            }

            if (start != null)
            {
                yield return (start.Value, range);
            }
        }
    }
}
