using InstanceManagerPlugin;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FirewallManagerPlugin
{
	public static class FirewallSync
	{
		public sealed class ApplyOutcome
		{
			public List<FirewallRule> Added { get; init; } = new();
			public List<FirewallRule> Removed { get; init; } = new();
			public List<string> AddFailures { get; init; } = new();
			public List<string> RemoveFailures { get; init; } = new();
			public bool RemovalsDeferred { get; init; }
			/// <summary>
			/// Success needs no add or remove failures and no deferred removals, so a run whose
			/// stale rules were held back still reports failure.
			/// </summary>
			public bool Success => AddFailures.Count == 0 && RemoveFailures.Count == 0 && RemovalsDeferred == false;
		}

		/// <summary>
		/// Build a list of desired port usages from the current instances
		/// </summary>
		public static List<PortUsage> BuildDesiredUsages(IEnumerable<AMPInstanceBase> instances)
		{
			ArgumentNullException.ThrowIfNull(instances);
			var instanceList = instances.ToList();
			// Only usages flagged as firewall targets are kept; the webserver usages below go
			// through the same filter.
			var desired = instanceList.SelectMany(u => u.GetPortUsage())
						.Where(p => p.IsFirewallTarget)
						.ToList();
			// Also include each instance's webserver port usage
			desired.AddRange(instanceList.Select(u => new PortUsage
			{
				PortNumber = u.Port,
				Protocol = PortProtocol.TCP,
				ByInstance = u,
				ProvisionNodeName = "Core.Webserver.Port",
				Description = "Webserver Port",
				Verified = true,
				Range = 1,
				AssociatedAddress = System.Net.IPAddress.Parse(u.IP),
				IsUserDefined = false
			})
			.Where(p => p.IsFirewallTarget));

			foreach (var instance in instanceList)
			{
				if (instance.CustomPorts is not null && instance.CustomPorts.Count > 0)
				{
					foreach (var port in instance.CustomPorts)
					{
						// Custom ports are tagged with their instance and its application address
						// before being added, and they skip the firewall-target filter.
						port.ByInstance = instance;
						port.AssociatedAddress = instance.ApplicationIPAddress;
						desired.Add(port);
					}
				}
			}
			return desired;
		}

		/// <summary>
		/// Returns the first rule in the plan that is prohibited (port below 1024)
		/// </summary>
		public static FirewallRule? FindProhibitedRule(FirewallRuleSync.Plan plan)
		{
			ArgumentNullException.ThrowIfNull(plan);
			// Port 1024 itself is allowed, as instances may be bound to it. Only the start port
			// is checked, not the end of its range.
			return plan.RulesToAdd.Find(p => p.Port < 1024);
		}

		/// <summary>
		/// Delete every rule whose comment starts with "'AMP:" (malformed rule comment).
		/// Returns the count deleted.
		/// </summary>
		public static async Task<int> PurgeMalformedRulesAsync(IFirewallManager firewall, IEnumerable<FirewallRule> allRules)
		{
			ArgumentNullException.ThrowIfNull(firewall);
			ArgumentNullException.ThrowIfNull(allRules);
			// Comments beginning with a quote before the prefix are treated as malformed.
			// SelectAMPRules does not match them, so they would never be cleaned up otherwise.
			var malformed = allRules.Where(r => r.Comment?.StartsWith("'AMP:") == true).ToList();
			foreach (var rule in malformed)
			{
				await firewall.DeleteRule(rule);
			}
			return malformed.Count;
		}

		/// <summary>
		/// Selects the subset of firewall rules managed by AMP (comment starts with "AMP:")
		/// </summary>
		public static IEnumerable<FirewallRule> SelectAMPRules(IEnumerable<FirewallRule> allRules)
		{
			return allRules.Where(r => !string.IsNullOrWhiteSpace(r.Comment) && r.Comment.StartsWith("AMP:"));
		}

		/// <summary>
		/// Add all rules first; only delete stale rules if every add succeeds.
		/// </summary>
		public static async Task<ApplyOutcome> ApplyPlanAsync(IFirewallManager firewall, FirewallRuleSync.Plan plan)
		{
			ArgumentNullException.ThrowIfNull(firewall);
			ArgumentNullException.ThrowIfNull(plan);

			// All adds run concurrently. WhenAll keeps input order, so addResults[i] matches
			// RulesToAdd[i] in the index filters below.
			var addResults = await Task.WhenAll(plan.RulesToAdd.Select(firewall.AddRule));
			var addFailures = addResults.Where(r => !r.Status)
				.Select(static r => string.IsNullOrWhiteSpace(r.Reason) ? "Unknown reason" : r.Reason).ToList();

			// Only delete stale rules if all new rules applied cleanly
			if (addFailures.Count > 0 && plan.RulesToRemove.Count > 0)
			{
				// If any add failed, the old rules stay in place so the ports they cover remain
				// open. When there is nothing to remove, the run carries on and reports only the
				// add failures.
				return new ApplyOutcome
				{
					Added = plan.RulesToAdd.Where((_, i) => addResults[i].Status).ToList(),
					AddFailures = addFailures,
					RemovalsDeferred = true
				};
			}

			// Deletes run concurrently as well, and removeResults[i] matches RulesToRemove[i].
			var removeResults = await Task.WhenAll(plan.RulesToRemove.Select(firewall.DeleteRule));

			return new ApplyOutcome
			{
				Added = plan.RulesToAdd.Where((_, i) => addResults[i].Status).ToList(),
				Removed = plan.RulesToRemove.Where((_, i) => removeResults[i].Status).ToList(),
				AddFailures = addFailures,
				RemoveFailures = removeResults.Where(static r => !r.Status)
					.Select(static r => string.IsNullOrWhiteSpace(r.Reason) ? "Unknown reason" : r.Reason).ToList()
			};
		}
	}
}
