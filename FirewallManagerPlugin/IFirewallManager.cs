using System.Collections.Generic;
using System.Threading.Tasks;
using ModuleShared;

namespace FirewallManagerPlugin
{
    /// <summary>
    /// Interface for managing firewall rules.
    /// </summary>
    public interface IFirewallManager
    {
        /// <summary>
        /// Adds a firewall rule.
        /// </summary>
        /// <param name="rule">The firewall rule to add.</param>
        /// <returns>The result of the action.</returns>
        Task<ActionResult> AddRule(FirewallRule rule);
        /// <summary>
        /// Describes the rule by protocol and port instead of a FirewallRule. When omitted, Range
        /// defaults to 1 and Comment to empty.
        /// </summary>
        Task<ActionResult> AddRule(PortProtocol Protocol, int Port, string Comment = "", int Range = 1);

        /// <summary>
        /// Deletes a firewall rule.
        /// </summary>
        /// <param name="rule">The firewall rule to delete.</param>
        /// <returns>The result of the action.</returns>
        Task<ActionResult> DeleteRule(FirewallRule rule);
        /// <summary>
        /// Takes the same shape as the matching AddRule overload.
        /// </summary>
        Task<ActionResult> DeleteRule(PortProtocol Protocol, int Port, string Comment = "", int Range = 1);

        /// <summary>
        /// Gets a list of all firewall rules.
        /// </summary>
        IEnumerable<FirewallRule> GetFirewallRules();

        string Name { get; }
        /// <summary>
        /// Read-only capabilities reported by each manager implementation.
        /// </summary>
        bool SupportsBothProtocolsInSingleRule { get; }
        bool SupportsNativePortRanges { get; }
    }
}
