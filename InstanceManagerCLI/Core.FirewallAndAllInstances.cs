/*
 * Provides console tasks that compare the system firewall with the ports AMP instances use and
 * bring the two in line, plus tasks that start or stop instances in bulk. The firewall tasks take
 * instances from a user's instances.json under /home on non-Windows systems, or from
 * InstanceManager.Instances on Windows. UpdateFirewall hands them to SyncFirewall, which plans the
 * changes with FirewallRuleSync and applies them through FirewallSync. Rules belonging to AMP are
 * recognised by a comment starting with "AMP:". The start and stop tasks share
 * InstanceManager.Instances and check any comma separated list of names before they act.
 */
using FirewallManagerPlugin;
using InstanceManagerPlugin;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using static ModuleShared.DebugFlags;
using static ModuleShared.ConsoleLogger;
using ModuleShared;


namespace InstanceManagerCLI
{
    public partial class Core : IDisposable
    {
        /// <summary>
        /// Lists the platform firewall's current rules. By default it shows only rules whose
        /// comment starts with "AMP:", and it shows every rule when AMPRulesOnly is false.
        /// </summary>
        [ConsoleTask("Dump existing firewall rules to console", "", "", "")]
        [AdvancedTask]
        void DumpFirewall(bool AMPRulesOnly = true)
        {
            var firewall = PluginMain.GetPlatformFirewallManager();
            // On Windows without admin rights, the task logs the admin message and returns before
            // it reads any rules.
            if (!RunningWithAdminRights && System.OperatingSystem.IsWindows())
            {
                Log.Error(AdminMessage);
                return;
            }

            // A NullFirewall instance counts as no manager here, as it does in the other firewall
            // tasks.
            if (firewall == null || firewall is NullFirewall)
            {
                Log.Error("No firewall manager available.");
                return;
            }

            Log.Info($"Using {firewall.Name} firewall.");

            IEnumerable<FirewallRule> allRules = firewall.GetFirewallRules();

            // The null or whitespace test runs first because StartsWith cannot be called on a null
            // comment.
            IEnumerable<FirewallRule> rules = AMPRulesOnly
                ? allRules.Where(r => !string.IsNullOrWhiteSpace(r.Comment) && r.Comment.StartsWith("AMP:"))
                : allRules;

            // An empty selection only logs a notice, and the loop below then runs zero times.
            if (!rules.Any())
            {
                Log.Info("No firewall rules to display.");
            }

            foreach (FirewallRule f in rules)
            {
                // A rule that spans several ports prints as Port-EndPort, so Port 7777 with
                // EndPort 7779 prints as 7777-7779. A rule with a Range of 1 prints the single
                // port.
                string portRange = f.Range > 1
                    ? $"{f.Port}-{f.EndPort}"
                    : f.Port.ToString();
                Log.Info($"{f.Protocol}/{portRange} ({f.Comment})");
            }
        }

        /// <summary>
        /// Lists the rules the instances call for, built from each instance's port usage rather
        /// than read from the firewall.
        /// </summary>
        [ConsoleTask("Dump desired firewall rules console", "", "", "")]
        [AdvancedTask]
        void DumpPorts(string SourceUser = "amp")
        {
            // Here the admin check applies only on non-Windows systems, where another user's
            // instances file is read.
            if (!RunningWithAdminRights && !System.OperatingSystem.IsWindows())
            {
                Log.Error(AdminMessage);
                return;
            }

            // The path is built by concatenation, so SourceUser must be a bare user name: "amp"
            // gives /home/amp/.ampdata/instances.json. The path is used only off Windows.
            string InstancesFile = "/home/" + SourceUser + "/.ampdata/instances.json";

            List<PortUsage> allPorts;
            IEnumerable<AMPInstanceBase> userInstances;

            // Off Windows, instances flagged ExcludeFromFirewall are dropped. On Windows, every
            // instance in the manager is listed, excluded ones included.
            if (!System.OperatingSystem.IsWindows())
            {
                userInstances = InstanceManager.GetUserInstances(InstancesFile)
                    .Where(i => !i.ExcludeFromFirewall);
            }
            else
            {
                userInstances = InstanceManager.Instances;
            }

            allPorts = userInstances
                .SelectMany(u => u.GetPortUsage())
                .ToList();

            // Each port that uses both protocols becomes one TCP entry and one UDP entry, so every
            // printed line names a single protocol. The Both entries are copied out before
            // RemoveAll runs, and only then are their clones appended.
            List<PortUsage> bothProtocols = allPorts
                .Where(r => r.Protocol == PortProtocol.Both).ToList();

            allPorts.RemoveAll(r => r.Protocol == PortProtocol.Both);

            for (int i = 0; i < bothProtocols.Count; i++)
            {
                var target = bothProtocols[i];
                var tcp = target.Clone();
                tcp.Protocol = PortProtocol.TCP;
                var udp = target.Clone();
                udp.Protocol = PortProtocol.UDP;
                allPorts.Add(tcp);
                allPorts.Add(udp);
            }

            foreach (var port in allPorts)
            {
                // The end port is inclusive, PortNumber + Range - 1, so port 27015 with Range 3
                // prints 27015-27017.
                string portNumber = port.Range > 1
                    ? $"{port.PortNumber}-{port.PortNumber + port.Range - 1}"
                    : port.PortNumber.ToString();
                // Each line is labelled AMP:instance name:provision node name.
                Log.Info($"{port.Protocol}/{portNumber} (AMP:{port.ByInstance.InstanceName}:{port.ProvisionNodeName})");
            }
        }

        /// <summary>
        /// Deletes every rule whose comment starts with "AMP:" from the platform firewall, with all
        /// deletions running at once.
        /// </summary>
        [ConsoleTask("Remove all AMP rules from the system firewall", "", "", "")]
        [AdvancedTask, RequiresAdminAccess]
        async Task<int> ResetFirewall(string SourceUser = "amp")
        {
            string InstancesFile = "/home/" + SourceUser + "/.ampdata/instances.json";
            if (!System.OperatingSystem.IsWindows())
            {
                InstanceManager.GetUserInstances(InstancesFile)
                    .Where(i => !i.ExcludeFromFirewall);
            }
            else
            {
                _ = InstanceManager.Instances;
            }

            var firewall = PluginMain.GetPlatformFirewallManager();

            // Without a usable manager this task returns ReturnCodes.ERROR, whereas UpdateFirewall
            // treats the same case as success.
            if (firewall == null || firewall is NullFirewall)
            {
                Log.Error("No firewall manager available.");
                return ReturnCodes.ERROR;
            }

            Log.Info($"Using {firewall.Name} firewall.");

            var rules = firewall.GetFirewallRules();
            // ToList evaluates the selection once, so the filter does not run again while the
            // deletes are in progress.
            var ampRules = rules.Where(r => !string.IsNullOrWhiteSpace(r.Comment) && r.Comment.StartsWith("AMP:")).ToList();

            // Task.WhenAll starts one DeleteRule per selected rule and collects their results in
            // the order of ampRules.
            var results = await Task.WhenAll(ampRules.Select(f => firewall.DeleteRule(f)));
            // Returns 0 only if every delete reports success, otherwise 1. With no AMP rules, All
            // is true on an empty set, so the result is 0.
            return results.All(r => r.Status) ? 0 : 1;
        }

        /// <summary>
        /// Syncs the platform firewall with the instances that are not excluded. When that
        /// succeeds, it can also sync UPnP port forwarding for instances with AutomaticUPnP. DryRun
        /// applies to both passes.
        /// </summary>
        [ConsoleTask("Update the system firewall", "", "", "")]
        [AdvancedTask, RequiresAdminAccess]
        async Task<int> UpdateFirewall(string SourceUser = "amp", bool DryRun = false, bool forceUPnPSync = false)
        {
            string InstancesFile = "/home/" + SourceUser + "/.ampdata/instances.json";

            IEnumerable<AMPInstanceBase> userInstances;
            if (!System.OperatingSystem.IsWindows())
            {
                userInstances = InstanceManager.GetUserInstances(InstancesFile);
            }
            else
            {
                userInstances = InstanceManager.Instances;
            }

            // The exclusion applies only to the platform firewall pass. The UPnP pass below starts
            // again from userInstances and selects by AutomaticUPnP alone.
            var syncInstances = userInstances.Where(i => !i.ExcludeFromFirewall);

            var firewall = PluginMain.GetPlatformFirewallManager();
            // A missing firewall manager is not an error here: the task returns success and skips
            // the UPnP pass as well.
            if (firewall == null || firewall is NullFirewall)
            {
                Log.Info("No firewall manager available. No rules to sync.");
                return ReturnCodes.SUCCESS;
            }

            Log.Info($"Using {firewall.Name} firewall.");
            int result = await SyncFirewall(DryRun, syncInstances, firewall);

            // A nonzero result from the firewall pass, such as 10 for a port below 1024, ends the
            // task before any UPnP work.
            if (result != 0)
            {
                return result;
            }

            // The UPnP pass runs when either the global setting is on or forceUPnPSync is passed.
            if (!LocalInstanceManager.UPnPSyncEnabled && !forceUPnPSync)
            {
                return result;
            }

            var upnpUserInstances = userInstances.Where(i => i.AutomaticUPnP);
            // The message is logged only when some instance uses AutomaticUPnP, but SyncFirewall
            // runs even when that set is empty.
            if (upnpUserInstances.Any())
            {
                Log.Info($"Performing UPnP port forwarding...");
            }

            // PortForwardingFW is passed as another IFirewallManager, so UPnP forwarding goes
            // through the same plan, list and apply steps.
            var upnp = new PortForwardingFW();
            return await SyncFirewall(DryRun, upnpUserInstances, upnp);
        }

        /// <summary>
        /// Brings one IFirewallManager in line with the port usage of the given instances. It reads
        /// the rules, purges malformed ones, plans and lists the adds and removals, checks the 1024
        /// limit, and applies the plan unless DryRun is set. It returns 0 on success, 1 when
        /// applying reports failure, and 10 for a prohibited port.
        /// </summary>
        async Task<int> SyncFirewall(bool DryRun, IEnumerable<AMPInstanceBase> userInstances,
            IFirewallManager firewall)
        {
            // ToList reads the rules once, and the same list goes to the purge and to
            // SelectAMPRules.
            var allRules = firewall.GetFirewallRules().ToList();

            // Malformed rules are removed before the plan is computed, except on a dry run, which
            // changes nothing.
            int purged = DryRun ? 0 : await FirewallSync.PurgeMalformedRulesAsync(firewall, allRules);
            if (purged > 0)
            {
                Log.Info($"Removed {purged} rules with incorrect syntax.");
            }

            // The planner receives the existing AMP rules, the usages the instances want, and both
            // capability flags of this manager.
            var plan = FirewallRuleSync.ComputePlan(
                existingRules: FirewallSync.SelectAMPRules(allRules),
                desiredUsages: FirewallSync.BuildDesiredUsages(userInstances),
                supportsNativePortRanges: firewall.SupportsNativePortRanges,
                supportsBothProtocolsInSingleRule: firewall.SupportsBothProtocolsInSingleRule);

            var rulesToAdd = plan.RulesToAdd;
            var rulesToRemove = plan.RulesToRemove;

            if (DryRun)
            {
                Log.Info("Dry run: the plan below is listed only, no firewall rules are changed.");
            }

            if (rulesToAdd.Count == 0)
            {
                Log.Info("No new firewall rules to add");
            }
            else
            {
                Log.Info($"{(DryRun ? "Would add" : "Adding")} {rulesToAdd.Count} new firewall rules");
            }

            // Ranges print as in DumpFirewall: Port-EndPort when Range exceeds 1.
            rulesToAdd.ForEach(u =>
            {
                string range = u.Range > 1 ? $"{u.Port}-{u.EndPort}" : u.Port.ToString();
                Log.Info($"Firewall rule to add: {u.Protocol}/{range} ({u.Comment})");
            });

            if (rulesToRemove.Count == 0)
            {
                Log.Info("No existing firewall rules to remove");
            }
            else
            {
                Log.Info($"{(DryRun ? "Would remove" : "Removing")} {rulesToRemove.Count} existing firewall rules");
            }

            rulesToRemove.ForEach(u =>
            {
                string range = u.Range > 1 ? $"{u.Port}-{u.EndPort}" : u.Port.ToString();
                Log.Info($"Firewall rule to remove: {u.Protocol}/{range} ({u.Comment})");
            });

            if (rulesToAdd.Count == 0 && rulesToRemove.Count == 0)
            {
                Log.Info("Firewall is already up-to-date, no changes necessary.");
            }

            // The 1024 check runs after the plan is listed, so a dry run still shows every planned
            // change before it aborts with code 10. No rule is applied when any added rule is
            // below 1024.
            var prohibited = FirewallSync.FindProhibitedRule(plan);
            if (prohibited != null)
            {
                Log.Error($"Rule {prohibited.Comment} is on an unacceptable port ({prohibited.Port} - below 1024) - Aborting.");
                return 10;
            }

            // A dry run returns success here, after the plan has been listed and the 1024 check
            // has passed.
            if (DryRun)
            {
                return ReturnCodes.SUCCESS;
            }

            var outcome = await FirewallSync.ApplyPlanAsync(firewall, plan);

            foreach (string failure in outcome.AddFailures)
            {
                Log.Error($"Firewall rule add failed: {failure}");
            }

            foreach (string failure in outcome.RemoveFailures)
            {
                Log.Error($"Firewall rule removal failed: {failure}");
            }

            // The count logged is the full number of planned removals, not the number of failures.
            if (outcome.RemovalsDeferred)
            {
                Log.Warning($"Deferring {rulesToRemove.Count} rule removals because one or more adds failed - re-run once the cause is fixed.");
            }

            // The failures logged above do not set the code by themselves; only outcome.Success
            // chooses between 0 and 1.
            return outcome.Success ? 0 : 1;
        }

        /// <summary>
        /// Starts instances one after another. OrderBy gives Module "ADS" the key 1 and every other
        /// module 0, so ADS instances start last. OrderBy is stable, so instances keep their
        /// existing order within each group.
        /// </summary>
        [ConsoleTask("Start all AMP instances",
            "Starts the specified instances, or all instances if none are specified.",
            "a", "startall")]
        private async Task StartAllInstances(
            [Description("A comma separated list of instances to start.")] string Instances = "",
            int Delay = 0)
        {

            IEnumerable<AMPInstanceBase> ToStart = InstanceManager.Instances.OrderBy(i => i.Module == "ADS" ? 1 : 0);

            // When there are no instances at all, the only output is a possible hint about the
            // 'amp' user.
            if (!ToStart.Any())
            {
                CheckIfUserIsMuppet();
                return;
            }

            if (!string.IsNullOrWhiteSpace(Instances))
            {
                string[] instanceList = Instances.Split(',');
                if (instanceList.Length == 0)
                {
                    return;
                }
                // Names are matched case-insensitively and are not trimmed, so "A, B" looks for "
                // B" with its leading space. Any unknown name aborts the call before anything
                // starts.
                string[] unknown = instanceList.Where(i => !ToStart.Any(t => t.InstanceName.Equals(i, StringComparison.InvariantCultureIgnoreCase))).ToArray();

                if (unknown.Length > 0)
                {
                    Log.Error("The following specified instance names do not exist:");
                    Log.Error(string.Join(", ", unknown));
                    return;
                }
                ToStart = ToStart.Where(t => instanceList.Contains(t.InstanceName));
            }

            foreach (var instance in ToStart)
            {
                // Running instances are reported and skipped, with no Delay wait after them.
                if (instance.Running)
                {
                    Log.Notice($"{instance.InstanceName} is already running.");
                }
                else
                {
                    Log.Info($"Starting Instance: '{instance.InstanceName}'");
                    await instance.Start();
                    // Task.Delay takes Delay in milliseconds, and the wait follows every started
                    // instance, the last one included. A Delay of 0 adds no wait.
                    await Task.Delay(Delay);
                }

            }
        }

        /// <summary>
        /// Selects and checks instances the same way as StartAllInstances, but starts every
        /// instance that is not running at once and has no delay. The ADS ordering only sets the
        /// order in which Start is called, not the order in which instances finish starting.
        /// </summary>
        [ConsoleTask("Start all AMP instances (Experimental Parallel Version)", "", "", "")]
        [AdvancedTask]
        private async Task StartAllParallel(
            [Description("A comma separated list of instances to start.")] string Instances = "")
        {
            IEnumerable<AMPInstanceBase> ToStart = InstanceManager.Instances.OrderBy(i => i.Module == "ADS" ? 1 : 0);

            if (!ToStart.Any())
            {
                CheckIfUserIsMuppet();
                return;
            }

            if (!string.IsNullOrWhiteSpace(Instances))
            {
                string[] instanceList = Instances.Split(',');
                if (instanceList.Length == 0)
                {
                    return;
                }
                string[] unknown = instanceList.Where(i => !ToStart.Any(t => t.InstanceName.Equals(i, StringComparison.InvariantCultureIgnoreCase))).ToArray();

                if (unknown.Length > 0)
                {
                    Log.Error("The following specified instance names do not exist:");
                    Log.Error(string.Join(", ", unknown));
                    return;
                }
                ToStart = ToStart.Where(t => instanceList.Contains(t.InstanceName));
            }
            // Instances that are already running are dropped without being reported.
            ToStart = ToStart.Where(i => !i.Running);

            await Task.WhenAll(ToStart.Select(i => i.Start()));
        }

        /// <summary>
        /// Stops the selected running instances all at once, after the same name checks as
        /// StartAllParallel.
        /// </summary>
        [ConsoleTask("Stop all AMP instances (Experimental Parallel Version)", "", "", "")]
        [AdvancedTask]
        private async Task StopAllParallel(
            [Description("A comma separated list of instances to stop.")] string Instances = "")
        {
            IEnumerable<AMPInstanceBase> ToStop = InstanceManager.Instances.OrderBy(i => i.Module == "ADS" ? 1 : 0);

            if (!ToStop.Any())
            {
                CheckIfUserIsMuppet();
                return;
            }

            if (!string.IsNullOrWhiteSpace(Instances))
            {
                string[] instanceList = Instances.Split(',');
                if (instanceList.Length == 0)
                {
                    return;
                }
                string[] unknown = instanceList.Where(i => !ToStop.Any(t => t.InstanceName.Equals(i, StringComparison.InvariantCultureIgnoreCase))).ToArray();

                if (unknown.Length > 0)
                {
                    Log.Error("The following specified instance names do not exist:");
                    Log.Error(string.Join(", ", unknown));
                    return;
                }
                ToStop = ToStop.Where(t => instanceList.Contains(t.InstanceName));
            }

            ToStop = ToStop.Where(i => i.Running);

            await Task.WhenAll(ToStop.Select(i => i.Stop()));

        }

        /// <summary>
        /// OfType limits this to LocalAMPInstance entries, and the shared ones that are running are
        /// stopped concurrently.
        /// </summary>
        [ConsoleTask("Stop all running shared AMP instances", "", "", "")]
        [AdvancedTask]
        private async Task StopSharedInstances()
        {
            await Task.WhenAll(InstanceManager.Instances.OfType<LocalAMPInstance>().Where(i => i.IsSharedInstance && i.Running).Select(i => i.Stop()));
        }

        /// <summary>
        /// Starts the shared instances with DaemonAutostart set, concurrently. Whether they are
        /// already running is not checked here.
        /// </summary>
        [ConsoleTask("Start all running shared AMP instances that are set to start on boot", "", "", "")]
        [AdvancedTask]
        private async Task StartSharedInstances()
        {
            await Task.WhenAll(InstanceManager.Instances.OfType<LocalAMPInstance>().Where(i => i.IsSharedInstance && i.DaemonAutostart).Select(i => i.Start()));
        }

        /// <summary>
        /// Stops the named running instances, or all running instances, concurrently. Unlike the
        /// start tasks it tests with IsNullOrEmpty, does not sort by module, and gives no 'amp'
        /// user hint when no instances exist.
        /// </summary>
        [ConsoleTask("Stop all running AMP instances",
            "Stops the specified running instances, or all instances if none are specified",
            "o", "stopall")]
        private async Task StopAllInstances(
            [Description("A comma separated list of instances to stop.")] string Instances = "")
        {

            IEnumerable<AMPInstanceBase> ToStop = InstanceManager.Instances;

            if (!string.IsNullOrEmpty(Instances))
            {
                string[] instanceList = Instances.Split(',');
                string[] unknown = instanceList.Where(i => !ToStop.Any(t => t.InstanceName.Equals(
                    i, StringComparison.InvariantCultureIgnoreCase))).ToArray();

                if (unknown.Length > 0)
                {
                    Log.Error("The following specified instance names do not exist:");
                    Log.Error(string.Join(", ", unknown));
                    return;
                }
                ToStop = ToStop.Where(t => instanceList.Contains(t.InstanceName));
            }

            // Each lambda logs before it awaits Stop, so a "Stopping" line appears as each task is
            // created.
            await Task.WhenAll(ToStop.Where(i => i.Running).Select(async i =>
            {
                Log.Info($"Stopping Instance: '{i.InstanceName}'");
                await i.Stop();
            }));
        }

        /// <summary>
        /// On Linux, this warns when the current user has no instances, is not named amp, and
        /// /home/amp/.ampdata exists, and it suggests running the command as the amp user.
        /// </summary>
        void CheckIfUserIsMuppet()
        {
            if (!InstanceManager.Instances.Any() && System.OperatingSystem.IsLinux() && System.Environment.UserName != "amp" && Directory.Exists(@"/home/amp/.ampdata"))
            {
                Log.Warning("The user you're logged in as has no instances, but you have a separate 'amp' system user - did you mean to run ampinstmgr as that user instead?");
                // UID 0 is root, which can switch with su alone; any other user is pointed to sudo
                // or to logging in as root.
                if (LocalInstanceManager.LinuxUID == 0)
                {
                    Log.Warning("Run `su -l amp` to switch over. Then, run the same command again.");
                }
                else
                {
                    Log.Warning("If you're logged in as an admin user, run `sudo su -l amp` to switch over, or login as root and run `su -l amp`. Then, run the same command again.");
                }
            }
        }
    }
}
