/*
 * Manages accept rules in the nftables "filter input" chain by running the nft utility found on
 * the PATH. Adding builds an "add rule" command for one protocol, turning Both into a TCP rule
 * followed by a UDP rule and writing ranges as a start-end port span. Deleting lists the chain
 * with handles, parses the output back into FirewallRule values through ParseRules, and removes
 * the first match by its handle. Comments are stripped of backslashes and double quotes both when
 * written and when compared, so a delete finds what an add stored.
 */
using InstanceManagerPlugin;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FirewallManagerPlugin
{
	class NfTablesFirewall : IFirewallManager
	{
		public string Name => "nft";

		public bool SupportsBothProtocolsInSingleRule => false;

		public bool SupportsNativePortRanges => true;

		readonly string utilPath;

		/// <summary>
		/// Groups: 1 protocol, 2 start port, 3 optional end port, 5 and 6 counter values, 7 the
		/// comment, 8 the handle DeleteRule needs; lines without leading whitespace never match.
		/// </summary>
		readonly Regex nftRegex = new(@"^\s+(?:meta l4proto )?(tcp|udp) (?:tcp|udp)? ?dport (\d+)(?:-(\d+))?( counter packets (\d+) bytes (\d+))? accept comment ""(.+?)""(?: # handle (\d+))?$",
			RegexOptions.IgnoreCase | RegexOptions.Compiled);

		public NfTablesFirewall()
		{
			// May be empty when nft is not on the PATH; every operation checks this before running
			// anything.
			utilPath = Utilities.GetEnvPathContaining("nft");
		}

		public Task<ActionResult> AddRule(FirewallRule rule)
			=> AddRule(rule.Protocol, rule.Port, rule.Comment, rule.Range);

		public Task<ActionResult> AddRule(PortProtocol Protocol, int Port, string Comment = "", int Range = 1)
		{
			if (Protocol == PortProtocol.Both)
			{
				return AddRuleAsync();
				// UDP is only tried once TCP succeeded; a TCP rule already added stays in place if
				// the UDP add then fails.
				async Task<ActionResult> AddRuleAsync()
				{
					var result = await AddRule(PortProtocol.TCP, Port, Comment, Range);
					if (!result.Status)
						return result;

					return await AddRule(PortProtocol.UDP, Port, Comment, Range);
				}
			}

			if (string.IsNullOrWhiteSpace(utilPath))
				return Task.FromResult(ActionResult.FailureReason("nft is not installed."));

			int range = Range < 1 ? 1 : Range;
			// For example, Port 25565 with Range 3 gives "25565-25567"; a Range of 0 or less is
			// treated as 1.
			string portList = range > 1 ? $"{Port}-{Port + range - 1}" : Port.ToString();
			// The protocol is lowercased to "tcp" or "udp", and the comment is quoted with escaped
			// quotes.
			string parameters = $@"add rule filter input {Protocol.ToString().ToLower()} dport {portList} accept comment \""{SanitizeComment(Comment)}\""";
			int result = Utilities.RunUtility(utilPath, parameters);
			return Task.FromResult(result == 0 ? ActionResult.Success : ActionResult.FailureReason($"nft allow failed with return code {result}"));
		}

		/// <summary>
		/// A null comment becomes empty, so stored and looked-up comments compare equal.
		/// </summary>
		static string SanitizeComment(string comment)
			=> (comment ?? "").Replace("\\", "").Replace("\"", "");

		public async Task<ActionResult> DeleteRule(FirewallRule rule)
			=> await DeleteRule(rule.Protocol, rule.Port, rule.Comment, rule.Range);

		public async Task<ActionResult> DeleteRule(PortProtocol Protocol, int Port, string Comment = "", int Range = 1)
		{
			// AddRule split Both into a TCP rule and a UDP rule, so both are deleted.
			if (Protocol == PortProtocol.Both)
			{
				var tcpResult = await DeleteRule(PortProtocol.TCP, Port, Comment, Range);
				return tcpResult.Status ? await DeleteRule(PortProtocol.UDP, Port, Comment, Range) : tcpResult;
			}

			if (string.IsNullOrWhiteSpace(utilPath))
				return ActionResult.FailureReason("nft is not installed.");

			int range = Range < 1 ? 1 : Range;
			// nft deletes by handle, so the handle is looked up from the live rule list. The first
			// rule matching protocol, start port, range length and the comment as AddRule stored
			// it is used.
			var matchingRule = GetFirewallRules().FirstOrDefault(r =>
				r.Protocol == Protocol && r.Port == Port && r.Range == range && r.Comment == SanitizeComment(Comment));

			if (matchingRule == null)
				return ActionResult.FailureReason($"No rule could be found that matched {Protocol} {Port}{(range > 1 ? $"-{Port + range - 1}" : "")} {Comment}");

			string parameters = $"delete rule filter input handle {matchingRule.RuleId}";
			var exitCode = await Utilities.RunUtilityAsync(utilPath, parameters);
			return exitCode == 0 ? ActionResult.Success : ActionResult.FailureReason($"nft delete failed with return code {exitCode}");
		}

		public IEnumerable<FirewallRule> GetFirewallRules()
		{
			if (string.IsNullOrWhiteSpace(utilPath))
				throw new InvalidOperationException("nft is not installed.");

			return ParseRules(Utilities.GetUtilityOutput(utilPath, "list chain filter input -a"));
		}

		/// <summary>
		/// Parses the accept rules from the output of the
		/// <c>nft list chain filter input -a</c> command.
		/// </summary>
		internal IEnumerable<FirewallRule> ParseRules(string nftablesOutput)
		{
			// Output is split on Environment.NewLine; a null string yields no rules.
			foreach (var line in (nftablesOutput ?? "").Split(Environment.NewLine))
			{
				var match = nftRegex.Match(line);
				if (match.Success)
				{
					// The regex only admits tcp or udp, so this parse does not rely on its return
					// value.
					Enum.TryParse<PortProtocol>(match.Groups[1].Value, true, out var protocol);
					if (int.TryParse(match.Groups[2].Value, out var port))
					{
						int range = 1;
						// For "dport 8000-8002" the range is 3; an end port below the start leaves
						// the range at 1.
						if (match.Groups[3].Success && int.TryParse(match.Groups[3].Value, out var rangeEnd) && rangeEnd >= port)
							range = rangeEnd - port + 1;

						string comment = match.Groups[7].Value ?? "";
						// Empty when the line has no handle, which DeleteRule would then pass on
						// as is.
						string handle = match.Groups[8].Value ?? "";
						yield return new(protocol, port, NetProtocol.Auto, comment, handle, range);
					}
				}
			}
		}
	}
}
