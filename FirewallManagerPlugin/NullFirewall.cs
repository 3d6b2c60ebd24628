/*
 * Fallback manager chosen when no supported firewall tool is found: every add and delete completes
 * at once with a plain failure and changes nothing, and listing yields an empty sequence.
 */
using Open.Nat;
using ModuleShared;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using InstanceManagerPlugin;

namespace FirewallManagerPlugin
{
	public class NullFirewall : IFirewallManager
	{
		public string Name => "null";

		public bool SupportsBothProtocolsInSingleRule => false;

		public bool SupportsNativePortRanges => true;

		/// <summary>
		/// All four operations return ActionResult.Failure without a reason message.
		/// </summary>
		public Task<ActionResult> AddRule(FirewallRule rule)
			=> Task.FromResult(ActionResult.Failure);

		public Task<ActionResult> AddRule(PortProtocol Protocol, int Port, string Comment = "", int Range = 1)
			=> Task.FromResult(ActionResult.Failure);

		public Task<ActionResult> DeleteRule(FirewallRule rule)
			=> Task.FromResult(ActionResult.Failure);

		public Task<ActionResult> DeleteRule(PortProtocol Protocol, int Port, string Comment = "", int Range = 1)
			=> Task.FromResult(ActionResult.Failure);

		public IEnumerable<FirewallRule> GetFirewallRules()
		{
			return Array.Empty<FirewallRule>();
		}
	}
}
