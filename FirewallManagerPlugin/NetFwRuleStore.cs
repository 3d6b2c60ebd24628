using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using NetFwTypeLib;

namespace FirewallManagerPlugin;

/// <summary>
/// Windows Firewall backend that talks to the COM API (HNetCfg.FwPolicy2) directly instead
/// of shelling out to netsh.exe.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NetFwRuleStore : IWindowsRuleStore
{
    // Applied to rules created through AIM so they can be identified as ours later.
    private const string RuleDescription = "Automatically created by ADS/AIM";
    private const string RuleGrouping = "AMP Instances";

    /// <summary>
    /// True when the COM API can be instantiated on this host.
    /// </summary>
    public bool IsAvailable => GetProfile() is not null;

    /// <summary>
    /// Runs lazily: the policy is fetched only when enumeration starts, and a missing COM API
    /// yields an empty sequence instead of throwing.
    /// </summary>
    public IEnumerable<WindowsRuleInfo> Enumerate()
    {
        var profile = GetProfile();
        if(profile is null)
        {
            yield break;
        }

        // Rules is a non-generic COM collection, so each item is cast to INetFwRule.
        foreach(INetFwRule rule in profile.Rules.Cast<INetFwRule>())
        {
            yield return new WindowsRuleInfo(
                Name: rule.Name,
                Protocol: FromComProtocol(rule.Protocol),
                LocalPorts: rule.LocalPorts,
                IsAllow: rule.Action == NET_FW_ACTION_.NET_FW_ACTION_ALLOW,
                IsInbound: rule.Direction == NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN,
                ApplicationName: rule.ApplicationName
            );
        }
    }

    public void Add(WindowsRuleInfo info)
    {
        var profile = GetProfile();
        if(profile is null)
        {
            // Unlike Enumerate and Remove, adding fails with an exception when the API is missing,
            // so a rule is never silently dropped.
            throw new InvalidOperationException("The Windows firewall COM API is unavailable.");
        }

        var rule = (INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwRule")!)!;
        rule.Direction = info.IsInbound ? NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN : NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
        rule.Action = info.IsAllow ? NET_FW_ACTION_.NET_FW_ACTION_ALLOW : NET_FW_ACTION_.NET_FW_ACTION_BLOCK;
        // Protocol is set before LocalPorts because the firewall rejects a port list on a rule
        // whose protocol is still "any".
        rule.Protocol = ToComProtocol(info.Protocol);
        rule.LocalPorts = info.LocalPorts;
        rule.Name = info.Name;
        rule.Description = RuleDescription;
        rule.Enabled = true;
        rule.Grouping = RuleGrouping;
        // A null, empty or whitespace application name leaves the rule applying to every program.
        if(!String.IsNullOrWhiteSpace(info.ApplicationName))
        {
            rule.ApplicationName = info.ApplicationName;
        }

        // The rule is fully configured before it joins the policy's rule collection.
        profile.Rules.Add(rule);
    }

    public bool Remove(string name)
    {
        var profile = GetProfile();
        if(profile is null)
        {
            // Returns false both when the API is missing and when no rule has that name.
            return false;
        }

        // Only remove when a rule with that name exists, so the result reflects an actual removal.
        if(!profile.Rules.Cast<INetFwRule>().Any(r => r.Name == name))
        {
            return false;
        }

        profile.Rules.Remove(name);
        return true;
    }

    /// <summary>
    /// Obtains the COM firewall policy interface.
    /// </summary>
    /// <returns>The firewall policy, or null when the COM object could not be created.</returns>
    private static INetFwPolicy2? GetProfile()
    {
        // Null when the ProgID is not registered on this host.
        var t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
        if(t is null)
        {
            return null;
        }

        // Each call creates a fresh policy object, so every public member works on its own
        // instance.
        return (INetFwPolicy2?)Activator.CreateInstance(t);
    }

    /// <summary>
    /// Converts AIM's protocol shape to the COM protocol number. The COM firewall API only
    /// supports a single protocol per rule, so only UDP maps to UDP and everything else,
    /// including null, falls back to TCP.
    /// </summary>
    private static int ToComProtocol(ModuleShared.PortProtocol? proto) =>
        proto is ModuleShared.PortProtocol.UDP ? (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP : (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;

    /// <summary>
    /// Converts a COM protocol number to AIM's protocol shape. Only TCP and UDP are mapped back;
    /// other protocols (ICMP, IGMPv6, etc.) are returned as null since AIM does not work with them.
    /// </summary>
    private static ModuleShared.PortProtocol? FromComProtocol(int proto) => proto switch
    {
        (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP => ModuleShared.PortProtocol.TCP,
        (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP => ModuleShared.PortProtocol.UDP,
        _ => null
    };
}
