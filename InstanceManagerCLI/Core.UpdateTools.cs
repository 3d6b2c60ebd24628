/*
 * Implements the tools self-update command. It picks the release stream, reads the newest version
 * and build for this platform from the cached version manifest, and asks UpdateHandoff whether an
 * update is due. Without administrator rights it only triggers a scheduled task. With them it
 * downloads the installer to the temp directory and starts a detached copy of this executable to
 * apply it, returning as soon as that copy is launched. The ReturnCodes constants are the results
 * the command returns.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;

using Newtonsoft.Json;

using CaldaNix.AMP.CLI;

using ModuleShared;
using SylaLor;
using SystemUserManagerPlugin;
using FirewallManagerPlugin;
using InstanceManagerPlugin;
using Environment = System.Environment;

namespace InstanceManagerCLI
{
	public partial class Core : IDisposable
	{
		private struct ReturnCodes
		{
			public const int ERROR = -1;
			public const int SUCCESS = 0;
			public const int NO_SUCH_INSTANCE = 10;
			public const int INSTANCE_FAILED_TO_START = 20;
			public const int MAY_NOT_MODIFY = 30;
			public const int USER_CONFIRMATION_FAILED = 90;
		}

		async Task<int> UpdateTools()
		{
			UpdateHandoff.ToolsReleaseStream = UpdateHandoff.GetToolsUpdateStream();
			// With no stream configured, the ALPHA stream is used for the lookup, while
			// ToolsReleaseStream itself stays null.
			var StreamName = UpdateHandoff.ToolsReleaseStream ?? AMPReleaseStreams.ALPHA.ToString();
			var Manifest = await VersionManifest.GetCachedPlatformManifest(platform.SystemType.ToString(), waitForCompletion: true);
			// Takes the first version listed for the stream; a missing level anywhere in the
			// manifest leaves Release null, which ends in the error below.
			var Release = Manifest?.Streams?.GetValueOrDefault(StreamName)?.Versions?.FirstOrDefault();

			if(Release?.Version == null)
			{
				Log.Error("No release information is available in the update manifest.");
				return ReturnCodes.ERROR;
			}

			if(string.IsNullOrWhiteSpace(Release.LatestBuild))
			{
				Log.Error($"The update manifest has no build number for {StreamName} v{Release.Version} on {platform.SystemType}.");
				return ReturnCodes.ERROR;
			}

			// True only when a stream was set explicitly and is not ALPHA, compared without regard
			// to case; having no stream at all counts as not opted out.
			var BetaOptedOut = UpdateHandoff.ToolsReleaseStream != null && !UpdateHandoff.ToolsReleaseStream.Equals(AMPReleaseStreams.ALPHA.ToString(), StringComparison.OrdinalIgnoreCase);
			var BuiltIn = Assembly.GetExecutingAssembly().GetName().Version;

			var Decision = UpdateHandoff.DecideToolsUpdate(BuiltIn, Build.BuildNumber, Release.Version, Release.LatestBuild, BetaOptedOut);

			if(Decision == UpdateHandoff.ToolsUpdateDecision.UpToDate)
			{
				Log.Info($"AMP tools are up to date (v{BuiltIn}{(string.IsNullOrWhiteSpace(Build.BuildNumber) ? "" : $" build {Build.BuildNumber}")}).");
				return ReturnCodes.SUCCESS;
			}

			// Only logs the build gap; this decision, like any decision other than UpToDate, goes
			// on to install.
			if(Decision == UpdateHandoff.ToolsUpdateDecision.BuildRefresh)
			{
				Log.Info($"AMP tools are on v{Release.Version} build {Build.BuildNumber}; {StreamName} has build {Release.LatestBuild}.");
			}

			if(!RunningWithAdminRights)
			{
				// The tools installer is an MSI and must run as administrator, so hand the work to the
				// 'AMP Tools Update' system task instead.
				var SchTasksCheck = await Utilities.RunUtilityAsync(Utilities.GetEnvPathContaining("schtasks.exe"), "/run /tn \"CaldaNix\\AMP Tools Update\"", Environment.CurrentDirectory);

				// Exit code 0 means schtasks started the task, not that the update finished.
				if(SchTasksCheck == 0)
				{
					Log.Info("Tools update started via the 'AMP Tools Update' system task.");
					return ReturnCodes.SUCCESS;
				}

				Log.Error("Unable to start the 'AMP Tools Update' system task. Run 'ampinstmgr UpdateTools' from an elevated prompt instead.");
				return ReturnCodes.ERROR;
			}

			string DownloadUri = $"https://downloads.caldanix.com/AMP/{StreamName}/{Release.LatestBuild}/AMPSetup.msi";

			Log.Info($"Downloading AMP tools v{Release.Version} ({StreamName})...");
			// The file is named by version, so downloads of different versions do not share a
			// file.
			string DownloadPath = Path.Combine(Path.GetTempPath(), $"AMPSetup-{Release.Version}.msi");

			ConsoleTaskManager TaskManager = new ConsoleTaskManager();
			RunningTask Task = TaskManager.CreateTask("Downloading AMP Tools", $"v{Release.Version}");

			bool DownloadSuccess = await Utilities.DownloadFileWithProgressAsync(DownloadUri, DownloadPath, Task);

			// The progress task is closed as Finished whatever the download result; the checks
			// below decide success.
			Task.End(TaskState.Finished, "");

			// A zero-length file counts as a failed download even when the download call reported
			// success.
			if(!DownloadSuccess || !File.Exists(DownloadPath) || new FileInfo(DownloadPath).Length == 0)
			{
				Log.Error("Failed to download the tools installer.");
				return ReturnCodes.ERROR;
			}

			// The installer replaces files in this executable's own directory, so it is applied by a detached copy of
			// this executable running from the temp directory.
			string ApplierPath = Path.Combine(Path.GetTempPath(), "ampinstmgr-updater.exe");
			// Overwrites any copy left by an earlier run.
			File.Copy(Environment.ProcessPath, ApplierPath, true);

			// The started process is not awaited, so its outcome never reaches this method's
			// return code.
			Process.Start(new ProcessStartInfo()
			{
				FileName = ApplierPath,
				Arguments = $"--nobanner UpdateToolsApply \"{DownloadPath}\" \"{Environment.ProcessPath}\"",
				UseShellExecute = false,
				CreateNoWindow = true,
				WorkingDirectory = Path.GetTempPath()
			});

			string ToolsUpdateLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CaldaNix", "AMP", "ToolsUpdate.log");
			Log.Info($"Tools update handed off to the background installer. It is not applied yet - check {ToolsUpdateLog}, or run 'ampinstmgr version', to confirm the result.");

			return ReturnCodes.SUCCESS;
		}
	}
}
