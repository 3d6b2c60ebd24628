/*
 * Opens and closes firewalld ports by running firewall-cmd with permanent changes followed by a
 * reload, and keeps its own JSON record of the rules it added. The constructor locates
 * firewall-cmd on the path and loads that record. AddRule and DeleteRule split Both into a TCP
 * call and then a UDP call. Each call builds a single-port or start-end port spec, runs the
 * command, and then updates the in-memory list and rewrites the file through SaveRulesAsync, which
 * a one-slot semaphore serialises. GetFirewallRules reports from that list rather than asking
 * firewalld.
 */
using InstanceManagerPlugin;
using ModuleShared;
using Newtonsoft.Json;
using System.Collections.Generic;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FirewallManagerPlugin
{
    /// <summary>
    /// Drives firewalld through firewall-cmd. Ports are opened and closed permanently and
    /// followed by a reload. The rules created here are persisted in /etc/ampfirewall.json
    /// and reported back from that copy.
    /// </summary>
    public class FirewallDFirewall : IFirewallManager
    {
        private readonly List<FirewallRule> existingRules = [];
        private readonly string utilPath;
        /// <summary>
        /// One slot, so only one change-and-write in SaveRulesAsync runs at a time.
        /// </summary>
        private readonly SemaphoreSlim gate = new(1, 1);
        private const string dataPath = "/etc/ampfirewall.json";

        public string Name => "FirewallD";
        public bool SupportsBothProtocolsInSingleRule => false;
        public bool SupportsNativePortRanges => true;

        public FirewallDFirewall()
        {
            utilPath = Utilities.GetEnvPathContaining("firewall-cmd");
            if (File.Exists(dataPath))
            {
                existingRules = JsonConvert.DeserializeObject<List<FirewallRule>>(
                    File.ReadAllText(dataPath),
                    new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                // A file whose JSON content is null deserializes to null, so a warning is logged
                // and an empty list is used instead.
                if (existingRules == null)
                {
                    Utilities.DefaultLogger.Warning("Unable to load existing firewall data!");
                    existingRules = [];
                }
            }
        }

        /// <summary>
        /// Rules are added and deleted by concurrent calls, so the list is changed and written out
        /// by one call at a time.
        /// </summary>
        private async Task SaveRulesAsync(Action change)
        {
            await gate.WaitAsync();
            try
            {
                // The change runs inside the gate so the serialized list always includes it and no
                // other change can interleave with the write.
                change();
                await File.WriteAllTextAsync(dataPath, JsonConvert.SerializeObject(existingRules));
            }
            finally
            {
                gate.Release();
            }
        }

        public Task<ActionResult> AddRule(FirewallRule rule) => AddRule(rule.Protocol, rule.Port, rule.Comment, rule.Range);

        public async Task<ActionResult> AddRule(PortProtocol Protocol, int Port, string Comment = "", int Range = 1)
        {
            if (Protocol == PortProtocol.Both)
            {
                // TCP is tried first; if it fails, UDP is never attempted and the TCP failure is
                // returned, while a TCP success followed by a UDP failure leaves the TCP port
                // open.
                var r1 = await AddRule(PortProtocol.TCP, Port, Comment, Range);
                if (!r1.Status)
                {
                    return r1;
                }

                return await AddRule(PortProtocol.UDP, Port, Comment, Range);
            }

            if (string.IsNullOrWhiteSpace(utilPath))
            {
                return ActionResult.FailureReason("firewall-cmd is not installed.");
            }

            // A range below 1 is treated as one port; Port 25565 with Range 3 gives the spec
            // "25565-25567" and the arguments "--add-port=25565-25567/tcp --permanent".
            var effectiveRange = Range < 1 ? 1 : Range;
            var portSpec = effectiveRange > 1
                ? $"{Port}-{Port + effectiveRange - 1}"
                : Port.ToString();
            var args = $"--add-port={portSpec}/{Protocol.ToString().ToLower()} --permanent";
            var result = await Utilities.RunUtilityAsync(utilPath, args, "");

            if (result == 0)
            {
                // The reload runs only after the permanent change succeeded, and OR-ing its exit
                // code makes any non-zero reload result count as a failure, so the rule is then
                // not recorded.
                result |= await Utilities.RunUtilityAsync(utilPath, "--reload", "");
            }

            // Only a rule that firewall-cmd applied is recorded and saved.
            if (result == 0)
                await SaveRulesAsync(() => existingRules.Add(new FirewallRule(Protocol, Port, NetProtocol.IPv4, Comment, "", effectiveRange)));

            return result == 0
                ? ActionResult.Success
                : ActionResult.FailureReason($"firewall-cmd add-port failed with return code {result}");
        }

        public async Task<ActionResult> DeleteRule(FirewallRule rule) =>
            await DeleteRule(rule.Protocol, rule.Port, rule.Comment, rule.Range);

        public async Task<ActionResult> DeleteRule(PortProtocol Protocol, int Port, string Comment = "", int Range = 1)
        {
            // AddRule stored Both as a TCP rule and a UDP rule, so both are deleted.
            if (Protocol == PortProtocol.Both)
            {
                var r1 = await DeleteRule(PortProtocol.TCP, Port, Comment, Range);
                // Both halves are attempted whatever the first returns, and a TCP failure is
                // reported in preference to a UDP one.
                var r2 = await DeleteRule(PortProtocol.UDP, Port, Comment, Range);
                return r1.Status ? r2 : r1;
            }

            if (string.IsNullOrWhiteSpace(utilPath))
            {
                return ActionResult.FailureReason("firewall-cmd is not installed.");
            }

            var effectiveRange = Range < 1 ? 1 : Range;
            var portSpec = effectiveRange > 1
                ? $"{Port}-{Port + effectiveRange - 1}"
                : Port.ToString();
            var args = $"--remove-port={portSpec}/{Protocol.ToString().ToLower()} --permanent";
            var result = await Utilities.RunUtilityAsync(utilPath, args, "");

            if (result == 0)
            {
                result |= await Utilities.RunUtilityAsync(utilPath, "--reload", "");
            }

            // The match uses the same range normalisation as AddRule, so deleting with Range 0
            // finds a stored rule with Range 1; Comment must match exactly too.
            await SaveRulesAsync(() => existingRules.RemoveAll(r => r.Port == Port && r.Range == effectiveRange && r.Protocol == Protocol && r.Comment == Comment));

            return result == 0
                ? ActionResult.Success
                : ActionResult.FailureReason($"firewall-cmd remove-port failed with return code {result}");
        }

        public IEnumerable<FirewallRule> GetFirewallRules()
        {
            // Only rules added through this class or loaded from the JSON file appear here.
            return existingRules;
        }
    }
}
