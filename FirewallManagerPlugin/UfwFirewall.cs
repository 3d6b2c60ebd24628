/*
 * Opens and closes inbound ports by running the ufw command-line tool, and lists the ports it
 * currently allows. The tool's path is found once, at construction, and each per-protocol add or
 * delete checks it before running anything. A request for both protocols is split into a TCP call
 * followed by a UDP call, and the UDP call is skipped if the TCP one fails. Port ranges become
 * "start:end" targets. Listing runs "ufw status" and parses each line of the output with the
 * compiled pattern.
 */
using InstanceManagerPlugin;
using ModuleShared;
using Open.Nat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using NetFwTypeLib;
using System.Runtime.Versioning;

namespace FirewallManagerPlugin
{
    public class UfwFirewall : IFirewallManager
    {
        private readonly string utilPath;
        /// <summary>
        /// Groups are 1 start port, 2 optional end port, 3 protocol, 4 IPv6 marker and 5 comment;
        /// for example "8080:8082/tcp ALLOW Anywhere # game" gives 8080, 8082, tcp, no marker and
        /// "game".
        /// </summary>
        private readonly Regex ufwRegex = new Regex(@"^(\d+)(?::(\d+))?\/(tcp|udp)( \(v6\))?\s+ALLOW\s+Anywhere(?: \(v6\))?\s*(?:# (.+?))?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public UfwFirewall()
        {
            // An empty or whitespace path is treated by every method below as ufw not being
            // installed.
            utilPath = Utilities.GetEnvPathContaining("ufw");
        }

        public string Name => "UFW";

        /// <summary>
        /// A rule for both protocols is therefore stored as two ufw rules, one per protocol.
        /// </summary>
        public bool SupportsBothProtocolsInSingleRule => false;
        public bool SupportsNativePortRanges => true;

        public Task<ActionResult> AddRule(FirewallRule rule)
        {
            return AddRule(rule.Protocol, rule.Port, rule.Comment, rule.Range);
        }

        public Task<ActionResult> AddRule(PortProtocol Protocol, int Port, string Comment = "", int Range = 1)
        {
            if (Protocol == PortProtocol.Both)
            {
                return InternalAddRule(Port, Comment, Range);
            }
            else
            {
                if (string.IsNullOrWhiteSpace(utilPath))
                {
                    return Task.FromResult(ActionResult.FailureReason("UFW is not installed."));
                }

                // A range below 1 means a single port; for example, Port 27015 with Range 3 gives
                // the target "27015:27017".
                int normalizedRange = Range < 1 ? 1 : Range;
                string target = normalizedRange > 1
                    ? $"{Port}:{Port + normalizedRange - 1}"
                    : Port.ToString();

                // Quotes and backslashes are stripped so the comment cannot close the quoted
                // argument early.
                string safeComment = (Comment ?? "").Replace("\"", "").Replace("\\", "");
                string args = $"allow from any to any port {target} proto {Protocol.ToString().ToLower()} comment \"{safeComment}\"";
                int result = Utilities.RunUtility(utilPath, args, "", null, false, null, default);
                // A return code of zero is success, and any other code is reported in the failure
                // message.
                return Task.FromResult(result == 0 ? ActionResult.Success : ActionResult.FailureReason($"ufw allow failed with return code {result}"));
            }
        }

        private async Task<ActionResult> InternalAddRule(int Port, string Comment, int Range)
        {
            var tcpResult = await AddRule(PortProtocol.TCP, Port, Comment, Range);
            // A failed TCP add ends the request, so the UDP rule is never attempted.
            if (!tcpResult.Status)
            {
                return tcpResult;
            }

            return await AddRule(PortProtocol.UDP, Port, Comment, Range);
        }

        public async Task<ActionResult> DeleteRule(FirewallRule rule)
        {
            return await DeleteRule(rule.Protocol, rule.Port, rule.Comment, rule.Range);
        }

        public Task<ActionResult> DeleteRule(PortProtocol Protocol, int Port, string Comment = "", int Range = 1)
        {
            if (Protocol == PortProtocol.Both)
            {
                // AddRule put Both in as a TCP rule and a UDP rule, so both are deleted.
                var tcpResult = DeleteRule(PortProtocol.TCP, Port, Comment, Range).Result;
                // The single-protocol path returns an already completed task, so reading Result
                // does not wait on ufw again.
                return tcpResult.Status ? DeleteRule(PortProtocol.UDP, Port, Comment, Range) : Task.FromResult(tcpResult);
            }

            if (string.IsNullOrWhiteSpace(utilPath))
            {
                return Task.FromResult(ActionResult.FailureReason("UFW is not installed."));
            }

            // The same normalization as in AddRule makes the target match the rule that was added.
            int normalizedRange = Range < 1 ? 1 : Range;
            string target = normalizedRange > 1
                ? $"{Port}:{Port + normalizedRange - 1}"
                : Port.ToString();

            // Deletion matches on port and protocol only, so the comment plays no part in it.
            // Like AddRule, it waits for ufw to finish, so rules deleted together are deleted one
            // at a time.
            string args = $"delete allow from any to any port {target} proto {Protocol.ToString().ToLower()}";
            int result = Utilities.RunUtility(utilPath, args, "", null, false, null, default);
            return Task.FromResult(result == 0 ? ActionResult.Success : ActionResult.FailureReason($"ufw delete failed with return code {result}"));
        }

        public IEnumerable<FirewallRule> GetFirewallRules()
        {
            if (string.IsNullOrWhiteSpace(utilPath))
            {
                throw new InvalidOperationException("UFW is not installed.");
            }

            // Lines that do not fit the pattern, such as headers, deny rules or rules limited to a
            // source address, are dropped.
            string ufwStatus = Utilities.GetUtilityOutput(utilPath, "status");
            return ParseRules(ufwStatus);
        }

        internal IEnumerable<FirewallRule> ParseRules(string ufwStatus)
        {
            // A null status yields no rules.
            foreach (string line in (ufwStatus ?? "").Split(Environment.NewLine, StringSplitOptions.None))
            {
                var match = ufwRegex.Match(line);
                if (match.Success)
                {
                    // The result is not checked because the pattern only admits tcp or udp.
                    Enum.TryParse(match.Groups[3].Value, ignoreCase: true, out PortProtocol Protocol);
                    if (int.TryParse(match.Groups[1].Value, out int Port))
                    {
                        int Range = 1;
                        // An end port below the start leaves Range at 1; 8080:8082 gives Range 3.
                        if (match.Groups[2].Success && int.TryParse(match.Groups[2].Value, out int upperBound) && upperBound >= Port)
                        {
                            Range = upperBound - Port + 1;
                        }
                        // The "(v6)" suffix marks the rule as IPv6, and its absence marks it as
                        // IPv4.
                        NetProtocol IPType = match.Groups[4].Success ? NetProtocol.IPv6 : NetProtocol.IPv4;
                        // An unmatched comment group gives an empty string.
                        string Comment = match.Groups[5].Value ?? "";
                        yield return new FirewallRule(Protocol, Port, IPType, Comment, range: Range);
                    }
                }
            }
        }
    }
}
