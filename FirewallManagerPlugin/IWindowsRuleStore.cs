using System.Collections.Generic;

namespace FirewallManagerPlugin;

/// <summary>
/// Abstraction over the Windows Firewall rules API. Decouples the Windows firewall manager
/// from the firewall service's command line surface so the implementation can be swapped
/// (eg. between the COM API and netsh.exe).
/// </summary>
public interface IWindowsRuleStore
{
    /// <summary>
    /// True when the backend can be used to enumerate, add and remove rules.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Enumerates every rule currently loaded in the firewall policy.
    /// </summary>
    IEnumerable<WindowsRuleInfo> Enumerate();

    /// <summary>
    /// Adds a rule.
    /// </summary>
    /// <param name="rule">The rule to add.</param>
    void Add(WindowsRuleInfo rule);

    /// <summary>
    /// Removes the rule matching the supplied name.
    /// </summary>
    /// <param name="name">The rule name used when the rule was added.</param>
    /// <returns>True when a rule was found and removed.</returns>
    bool Remove(string name);
}
