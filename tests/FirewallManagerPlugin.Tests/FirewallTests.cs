/*
 * MemoryRuleStore stands in for the Windows rule store, so rules that WindowsFirewall writes can
 * be read back from plain objects. Instance builds a LocalAMPInstance whose DeploymentArgs map
 * node names to ports, and NamespaceTests reuses it. The plan tests pass capability flags directly
 * and use NullFirewall to see how ApplyPlanAsync acts when every change is refused.
 */
using InstanceManagerPlugin;
using ModuleShared;

namespace FirewallManagerPlugin.Tests;

/// <summary>
/// The parts that run without a firewall program: the null firewall, the Windows firewall's rule
/// naming over an in-memory rule store, and the sync plan.
/// </summary>
public class FirewallTests
{
    private sealed class MemoryRuleStore : IWindowsRuleStore
    {
        public readonly List<WindowsRuleInfo> Rules = new();
        public bool IsAvailable => true;
        /// <summary>
        /// Returns a copy, so the list may change while a caller is still enumerating.
        /// </summary>
        public IEnumerable<WindowsRuleInfo> Enumerate() => Rules.ToList();
        public void Add(WindowsRuleInfo rule) => Rules.Add(rule);
        /// <summary>
        /// True only when at least one rule of that name existed.
        /// </summary>
        public bool Remove(string name) => Rules.RemoveAll(r => r.Name == name) > 0;
    }

    internal static LocalAMPInstance Instance(string name, int webPort, string ip = "0.0.0.0", params (string Node, int Port)[] ports) => new()
    {
        InstanceName = name,
        Port = webPort,
        IP = ip,
        DeploymentArgs = ports.ToDictionary(p => p.Node, p => p.Port.ToString())
    };

    [Fact]
    public async Task TheNullFirewallRefusesChangesAndListsNothing()
    {
        var firewall = new NullFirewall();

        Assert.False((await firewall.AddRule(PortProtocol.TCP, 8080, "AMP:x:y")).Status);
        Assert.Empty(firewall.GetFirewallRules());
    }

    [Fact]
    public async Task WindowsRulesReadBackWithTheirCommentProtocolAndRange()
    {
        var store = new MemoryRuleStore();
        var firewall = new WindowsFirewall(store);

        Assert.True((await firewall.AddRule(PortProtocol.UDP, 27015, "AMP:Game01:Game.Port", 3)).Status);
        var rule = Assert.Single(firewall.GetFirewallRules());
        Assert.Equal((PortProtocol.UDP, 27015, 3, "AMP:Game01:Game.Port"), (rule.Protocol, rule.Port, rule.Range, rule.Comment));
        // A range of 3 from 27015 is stored as the inclusive span 27015-27017.
        Assert.Equal("27015-27017", Assert.Single(store.Rules).LocalPorts);

        Assert.True((await firewall.DeleteRule(rule)).Status);
        Assert.Empty(store.Rules);

        Assert.True((await firewall.AddRule(PortProtocol.TCP, 8080)).Status);
        // A rule added without a comment reads back with an empty comment, not null.
        Assert.Equal("", Assert.Single(firewall.GetFirewallRules()).Comment);
        Assert.True((await firewall.DeleteRule(PortProtocol.TCP, 8080)).Status);
        Assert.Empty(store.Rules);
    }

    [Fact]
    public void ThePlanSplitsBothKeepsCoveredRulesAndRemovesStaleOnes()
    {
        var instance = Instance("Game01", 8081, "0.0.0.0", ("GameModule.Game.TCPUDPPort", 27015));
        instance.CustomPorts.Add(new PortUsage { PortNumber = 28000, Protocol = PortProtocol.UDP, ProvisionNodeName = "Custom.Port" });
        var desired = FirewallSync.BuildDesiredUsages([instance, Instance("Local", 8082, "127.0.0.1", ("GameModule.Game.UDPPort", 27030))]);
        var existing = new List<FirewallRule>
        {
            new(PortProtocol.TCP, 8081, comment: "AMP:Game01:Core.Webserver.Port"),
            new(PortProtocol.TCP, 9000, comment: "AMP:Gone:Core.Webserver.Port"),
        };

        var plan = FirewallRuleSync.ComputePlan(existing, desired, supportsNativePortRanges: true, supportsBothProtocolsInSingleRule: false);

        Assert.Equal(["27015/TCP AMP:Game01:GameModule.Game.TCPUDPPort", "27015/UDP AMP:Game01:GameModule.Game.TCPUDPPort", "28000/UDP AMP:Game01:Custom.Port"],
            plan.RulesToAdd.Select(r => $"{r.Port}/{(r.Protocol == PortProtocol.UDP ? "UDP" : "TCP")} {r.Comment}").Order());
        Assert.Equal(9000, Assert.Single(plan.RulesToRemove).Port);
        Assert.Null(FirewallSync.FindProhibitedRule(plan));
    }

    [Fact]
    public async Task RemovalsWaitWhileAnAddFailsAndLowPortsAreProhibited()
    {
        // Port 80 is desired and 9000 is stale; since NullFirewall refuses the add, the removal is
        // held back, the outcome fails, and 80 is reported as prohibited.
        var plan = FirewallRuleSync.ComputePlan([new FirewallRule(PortProtocol.TCP, 9000, comment: "AMP:Gone:Core.Webserver.Port")],
            FirewallSync.BuildDesiredUsages([Instance("Web", 80)]), true, false);

        var outcome = await FirewallSync.ApplyPlanAsync(new NullFirewall(), plan);

        Assert.True(outcome.RemovalsDeferred);
        Assert.False(outcome.Success);
        Assert.Empty(outcome.Removed);
        Assert.Equal(80, FirewallSync.FindProhibitedRule(plan)!.Port);
    }
}
