namespace FirewallManagerPlugin;

/// <summary>
/// Value snapshot of a single Windows Firewall rule as reported by the COM (or netsh) backend.
/// </summary>
/// <param name="Name">Rule name.</param>
/// <param name="Protocol">Transport protocol, or null for rules that are not scoped to a specific protocol (eg. application-scoped rules).</param>
/// <param name="LocalPorts">Raw local port specification, eg. "30001-30021" or "*".</param>
/// <param name="IsAllow">True for an allow rule, false for a block rule.</param>
/// <param name="IsInbound">True for an inbound rule, false for an outbound rule.</param>
/// <param name="ApplicationName">Full path to the bound executable, or null when the rule is not application-scoped.</param>
public sealed record WindowsRuleInfo(string Name, System.Nullable<ModuleShared.PortProtocol> Protocol, string LocalPorts, bool IsAllow, bool IsInbound, string ApplicationName);
