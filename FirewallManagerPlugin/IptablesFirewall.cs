/*
 * Manages Linux iptables INPUT ACCEPT rules by running the iptables binary located at
 * construction. Adds append a rule and deletes remove one built from the same protocol,
 * destination port or port range, and comment. A Both protocol request becomes a TCP call followed
 * by a UDP call. Listing runs "-n -L INPUT" and turns each matching output line into a
 * FirewallRule, so the comment written by AddRule is read back as the rule's comment.
 */
using InstanceManagerPlugin;
using ModuleShared;
using System;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace FirewallManagerPlugin
{
	/// <summary>
	/// Built-in iptables firewall manager for Linux. AddRule, DeleteRule, and GetFirewallRules are implemented.
	/// </summary>
	public class IptablesFirewall : IFirewallManager
	{
		private readonly string utilPath;

		public IptablesFirewall()
		{
			// Each operation checks this path for null or blank before running iptables. Adds and
			// deletes then return a failure, while listing throws.
			utilPath = Utilities.GetEnvPathContaining("iptables");
		}

		public string Name => "iptables";

		public bool SupportsBothProtocolsInSingleRule => false;

		public bool SupportsNativePortRanges => true;

		public Task<ActionResult> AddRule(FirewallRule rule)
		{
			return AddRule(rule.Protocol, rule.Port, rule.Comment, rule.Range);
		}

		public Task<ActionResult> AddRule(PortProtocol Protocol, int Port, string Comment = "", int Range = 1)
		{
			if (Protocol is PortProtocol.Both)
			{
				return BothProtocolHandler(async p => await AddRule(p, Port, Comment, Range));
			}

			if (string.IsNullOrWhiteSpace(utilPath))
			{
				return Task.FromResult(ActionResult.FailureReason("IPTables is not installed."));
			}

			// A Range below 1 is treated as 1. For example, Port 27015 with Range 3 gives dport
			// "27015:27017", and Range 1 gives "27015".
			int normalizedRange = Range < 1 ? 1 : Range;
			string dport = normalizedRange > 1 ? $"{Port}:{Port + normalizedRange - 1}" : Port.ToString();
			string args = $"-A INPUT -p {Protocol.ToString().ToLower()} -m {Protocol.ToString().ToLower()} --dport {dport} -j ACCEPT -m comment --comment \"{SanitizeComment(Comment)}\"";
			// This runs iptables synchronously and wraps the exit code in a completed task,
			// whereas DeleteRule awaits RunUtilityAsync.
			var returnCode = Utilities.RunUtility(utilPath, args);
			return Task.FromResult(returnCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"iptables allow failed with return code {returnCode}"));
		}

		public async Task<ActionResult> DeleteRule(FirewallRule rule)
		{
			return await DeleteRule(rule.Protocol, rule.Port, rule.Comment, rule.Range);
		}

		public async Task<ActionResult> DeleteRule(PortProtocol Protocol, int Port, string Comment = "", int Range = 1)
		{
			if (Protocol is PortProtocol.Both)
			{
				// AddRule split Both into a TCP rule and a UDP rule, so both are deleted.
				return await BothProtocolHandler(async p => await DeleteRule(p, Port, Comment, Range));
			}

			if (string.IsNullOrWhiteSpace(utilPath))
			{
				return ActionResult.FailureReason("IPTables is not installed.");
			}

			int normalizedRange = Range < 1 ? 1 : Range;
			string dport = normalizedRange > 1 ? $"{Port}:{Port + normalizedRange - 1}" : Port.ToString();
			// iptables -D removes the rule matching this exact spec, so these arguments mirror
			// AddRule's, including the sanitized comment.
			string args = $"-D INPUT -p {Protocol.ToString().ToLower()} -m {Protocol.ToString().ToLower()} --dport {dport} -j ACCEPT -m comment --comment \"{SanitizeComment(Comment)}\"";
			var returnCode = await Utilities.RunUtilityAsync(utilPath, args);
			return returnCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"iptables delete failed with return code {returnCode}");
		}

		public System.Collections.Generic.IEnumerable<FirewallRule> GetFirewallRules()
		{
			if (string.IsNullOrWhiteSpace(utilPath))
			{
				throw new InvalidOperationException("iptables is not installed.");
			}

			return ParseRules(Utilities.GetUtilityOutput(utilPath, "-n -L INPUT"));
		}

		private static string SanitizeComment(string comment)
		{
			// Strips double quotes and backslashes so the comment cannot close the quoted
			// argument; null becomes an empty comment.
			return (comment ?? "").Replace("\"", "").Replace("\\", "");
		}

		private delegate Task<ActionResult> SingleProtocolAction(PortProtocol protocol);

		/// <summary>
		/// UDP is attempted only after TCP succeeds, so a failed UDP step can leave the TCP rule in
		/// place.
		/// </summary>
		private async Task<ActionResult> BothProtocolHandler(SingleProtocolAction action)
		{
			var tcpResult = await action(PortProtocol.TCP);
			if (!tcpResult.Status)
			{
				return tcpResult;
			}
			var udpResult = await action(PortProtocol.UDP);
			return udpResult.Status ? ActionResult.Success : udpResult;
		}

		private readonly Regex iptablesRegex = new(@"^ACCEPT\s+(?:tcp|udp|\d).+(?<protocol>tcp|udp) dpts?:(?<port>\d+)(?::(?<endport>\d+))?(?: \/\* (?<comment>.+?) \*\/)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		internal System.Collections.Generic.IEnumerable<FirewallRule> ParseRules(string iptablesOutput)
		{
			foreach (string Line in (iptablesOutput ?? "").Split(Environment.NewLine))
			{
				Match Test = iptablesRegex.Match(Line);
				if (Test.Success)
				{
					Enum.TryParse(Test.Groups["protocol"].Value, true, out PortProtocol protocol);
					if (int.TryParse(Test.Groups["port"].Value, out int port))
					{
					int parsedRange = 1;
					// An end port below the start keeps the range at 1; "dpts:27015:27017" gives
					// 3.
					if (Test.Groups["endport"].Success && int.TryParse(Test.Groups["endport"].Value, out int parsedEndPort) && parsedEndPort >= port)
						parsedRange = parsedEndPort - port + 1;

					// An absent comment group yields an empty string.
					yield return new FirewallRule(protocol, port, InstanceManagerPlugin.NetProtocol.Both, Test.Groups["comment"].Value ?? "", "", parsedRange);
					}
				}
			}
		}
	}
}
