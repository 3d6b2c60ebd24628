using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Net.Http;

namespace InstanceManagerCLI
{
    public partial class Core : IDisposable
    {
        /// <summary>
        /// Registers the on-demand update task in the CaldaNix folder under SYSTEM; rerunning
        /// replaces any existing task of the same name.
        /// </summary>
        [SupportedOSPlatform("windows")]
        static void RegisterToolsUpdateTask(string exePath)
        {
				dynamic taskService = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", true));
				taskService.Connect();

				dynamic rootFolder = taskService.GetFolder(@"\");
				dynamic subFolder;
				try
				{
					// GetFolder throws when the folder is absent (its not-found result arrives as a
					// FileNotFoundException), so the folder is created on first run.
					subFolder = rootFolder.GetFolder("CaldaNix");
				}
				catch (Exception ex) when (ex is COMException or FileNotFoundException)
				{
					subFolder = rootFolder.CreateFolder("CaldaNix", Missing.Value);
				}
				
				dynamic taskDefinition = taskService.NewTask(0);
				taskDefinition.RegistrationInfo.Description = "Applies AMP tools updates on demand.";
				taskDefinition.Principal.UserId = "S-1-5-18"; // SYSTEM
				taskDefinition.Principal.LogonType = 5;       // TASK_LOGON_SERVICE_ACCOUNT
				taskDefinition.Principal.RunLevel = 1;        // TASK_RUNLEVEL_HIGHEST

				// Battery settings are cleared so updates also start and finish on battery power.
				taskDefinition.Settings.DisallowStartIfOnBatteries = false;
				taskDefinition.Settings.StopIfGoingOnBatteries = false;
				// ISO 8601 duration: the task is stopped after two hours.
				taskDefinition.Settings.ExecutionTimeLimit = "PT2H";
				// Value 2 ignores a new start while an instance is running, so two updates never
				// overlap.
				taskDefinition.Settings.MultipleInstances = 2;

				dynamic action = taskDefinition.Actions.Create(0);
				action.Path = exePath;
				action.Arguments = "--nobanner UpdateTools";

				// Permissions allow non-admin users to initiate but not alter the task
				subFolder.RegisterTaskDefinition(
					"AMP Tools Update",
					taskDefinition,
					6,  // TASK_CREATE_OR_UPDATE
					null,
					null,
					5,  // TASK_LOGON_SERVICE_ACCOUNT
					"D:(A;;GRGX;;;AU)(A;;FA;;;BA)(A;;FA;;;SY)"
				);
        }
    }
}
