/*
 * Installs or updates a FiveM server: it downloads a build archive, unpacks it into server-bin,
 * then clones or pulls the server data repository with git and copies this module's integration
 * resource files into it. Update checks that git is on PATH, creates a running task and starts
 * PerformUpdate without awaiting it, so the caller follows progress and outcome only through that
 * task. PerformUpdate gets the archive address from GetUpdateURL, which reads a JSON version feed
 * or, on Linux, scrapes an artifact listing. Each early return in PerformUpdate first ends the
 * task through task.End.
 */
using ModuleShared;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FiveMModule
{
    internal class Updater
    {
        private readonly IPlatformInfo platformInfo;
        private readonly IRunningTasksManager tasks;
        private readonly IPluginMessagePusher messages;
        private readonly ILogger log;
        private readonly FiveMConfig config;

        public Updater(IPlatformInfo platformInfo, IRunningTasksManager tasks, IPluginMessagePusher messages, ILogger log, FiveMConfig config)
        {
            this.platformInfo = platformInfo;
            this.tasks = tasks;
            this.messages = messages;
            this.log = log;
            this.config = config;
        }

        /// <summary>
        /// Only the bare executable name; Update looks it up on PATH and later runs git by the full
        /// path it finds.
        /// </summary>
        private string GitExecutable => OperatingSystem.IsWindows() ? "git.exe" : "git";

        private const string FiveMDataRepo = "https://github.com/citizenfx/cfx-server-data.git";

        private const string WindowsUpdateURL = "https://changelogs-live.fivem.net/api/changelog/versions/win32/server";
        private const string LinuxUpdateURL = "https://changelogs-live.fivem.net/api/changelog/versions/linux/server";

        private const string ServerDataDir = "server-data";
        private const string ServerBinDir = "server-bin";

        /// <summary>
        /// One static client shared by all Updater instances, so the User-Agent header set in the
        /// static constructor goes out with every feed and listing request.
        /// </summary>
        private static readonly HttpClient httpClient;

        static Updater()
        {
            httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("User-Agent", "CaldaNix/AMP_DLM");
        }

        private static async Task<string> GetFallbackUpdateURL()
        {
            var artifactPage = await httpClient.GetAsync("https://runtime.fivem.net/artifacts/fivem/build_proot_linux/master/");

            if (!artifactPage.IsSuccessStatusCode)
                return null;

            // Only the first anchor on the listing page is used; its href is taken as relative and
            // appended to the listing address.
            var match = Regex.Match(await artifactPage.Content.ReadAsStringAsync(), @"<a href=""(?<url>[^""]+)"".+?>(?<name>[^<]+)</a>");

            if (!match.Success)
                return null;

            var url = match.Groups["url"].Value;

            // Both non-success status and no matching anchor return null, which PerformUpdate
            // reports as a failed update.
            return $"https://runtime.fivem.net/artifacts/fivem/build_proot_linux/master/{url}";
        }

        private async Task<string> GetUpdateURL()
        {
            try
            {
                // A configured UpdateInfoURL replaces the per-OS feed; an empty or null value
                // falls back to the Windows or Linux address.
                var updateType = string.IsNullOrEmpty(config.ServerSettings.UpdateInfoURL) ? (OperatingSystem.IsWindows() ? WindowsUpdateURL : LinuxUpdateURL) : config.ServerSettings.UpdateInfoURL;

                var responseStr = await httpClient.GetStringAsync(updateType);
                // Fallback on older update system
                if(responseStr.Trim().ToLowerInvariant() == "null" && OperatingSystem.IsLinux())
                {
                    return await GetFallbackUpdateURL();
                }

                var update = JsonConvert.DeserializeObject<UpdateInfo>(responseStr);

                // Any release stream value other than Optional, Latest or Critical selects
                // recommended_download.
                return config.ServerSettings.UpdateReleaseStream switch
                {
                    FiveMConfig.ReleaseStream.Optional => update.optional_download,
                    FiveMConfig.ReleaseStream.Latest => update.latest_download,
                    FiveMConfig.ReleaseStream.Critical => update.critical_download,
                    _ => update.recommended_download,
                };
            }
            catch (Exception ex)
            {
                // Network, JSON and null-reference errors all end up here and become a null
                // result, so callers only see null.
                log.Error("Unable to determine FiveM/RedM update URL.");
                log.WriteException(ex);
                return null;
            }
        }

        /// <summary>
        /// Property names match the feed's JSON keys directly, since deserialization uses default
        /// name matching.
        /// </summary>
        private class UpdateInfo
        {
            public string recommended_download { get; set; }
            public string latest_download { get; set; }
            public string optional_download { get; set; }
            public string critical_download { get; set; }
        }

        /// <summary>
        /// When git is missing, a failure result is returned at once and no running task is
        /// created.
        /// </summary>
        public RunningTask Update(string BaseDirectory)
        {
            var gitPath = Utilities.GetEnvPathContaining(GitExecutable);

            if (gitPath == null)
                return RunningTask.FailureReason("Git is not installed or is not available in PATH. Git is required to download FiveM server data.", "https://discourse.caldanix.com/t/amp-dependencies-git/1803?utm_source=ampmodal&utm_content=fivem", "Support Article: AMP Depdencencies - Git");

            var task = tasks.CreateTask("Updating FiveM Server", "Downloading Archive...");
            // Not awaited: Update returns the task while the download, unpack and git steps
            // continue in the background.
            PerformUpdate(BaseDirectory, task, gitPath);
            return task;
        }

        private async void PerformUpdate(string BaseDirectory, RunningTask task, string gitPath)
        {
            var updateUrl = await GetUpdateURL();

            if (updateUrl == null)
            {
                task.End(TaskState.Failed, "Update URL could not be determined. Check the AMP instance logs for more information.");
                return;
            }

            var binDir = Path.Combine(BaseDirectory, ServerBinDir);

            if (!Directory.Exists(binDir))
                Directory.CreateDirectory(binDir);

            var dataDir = Path.Combine(BaseDirectory, ServerDataDir);

            if (!Directory.Exists(dataDir))
                Directory.CreateDirectory(dataDir);

            // The archive name is the last segment of the URL, so a link ending in /server.7z is
            // saved as server.7z in BaseDirectory.
            var targetFilename = Path.GetFileName(updateUrl);

            var targetFile = new FileInfo(Path.Combine(BaseDirectory, targetFilename));

            // An archive already present is not downloaded again, so one kept from a failed unpack
            // is reused on the next run.
            if (!targetFile.Exists)
            {
                var success = await Utilities.DownloadFileWithProgressAsync(updateUrl, targetFile.FullName, task, false, "CaldaNix-AMP/2");

                targetFile.Refresh();

                if (!success || !targetFile.Exists || targetFile.Length == 0)
                {
                    // A failed or empty download asks the user to fetch the file by hand and ends
                    // the task as Finished, not Failed.
                    messages.Push("manualdownload", updateUrl, MessageIntent.Primary);

                    task.End(TaskState.Finished);
                    return;
                }
            }

            task.Description = "Extracting...";
            task.Speed = "";
            // Unpacking gives no byte progress, so the speed is cleared and the bar switches to
            // indeterminate.
            task.IsIndeterminate = true;
            task.PushUpdates();

            if (OperatingSystem.IsWindows())
            {
                try
                {
                    // Only .7z archives need an external 7-Zip; any other name is treated as a zip
                    // archive.
                    if (targetFile.FullName.EndsWith(".7z", StringComparison.OrdinalIgnoreCase))
                    {
                        // A 7zr.exe found on PATH wins over the default 7z.exe location under
                        // Program Files.
                        var exePath = Utilities.GetEnvPathContaining("7zr.exe") ?? Environment.ExpandEnvironmentVariables(@"%programfiles%\7-Zip\7z.exe");

                        if (File.Exists(exePath))
                        {
                            // The working directory is the full binDir path, so "x" unpacks the
                            // archive into server-bin.
                            var result = await Utilities.RunUtilityAsync(exePath, $"x \"{targetFile.FullName}\"", Path.GetFullPath(binDir), null, false, null, -1, false);

                            // The archive is kept, as on Linux, so the next run retries the unpack.
                            if (result != 0)
                            {
                                task.End(TaskState.Failed, $"7zip extract failed with code {result}");
                                return;
                            }
                        }
                        else
                        {
                            task.End(TaskState.Failed, "7zip is not installed, but it is required to unpack this archive.");

                            // Unlike the other unpack failures, this path deletes the archive.
                            targetFile.Delete();
                            return;
                        }
                    }
                    else
                        await Utilities.ExtractZipArchiveAsync(targetFile.FullName, binDir, extractTask: task, throwOnError: true);
                }
                catch (Exception ex)
                {
                    log.WriteException(ex);

                    // The update ends here; the archive is kept for the next run.
                    task.End(TaskState.Failed, ex.Message);
                    return;
                }
            }
            else
            {
                // tar runs with server-bin as its working directory, so the contents land there.
                var result = await Utilities.RunUtilityAsync("tar", $"xf \"{targetFile.FullName}\"", binDir, null, false, null, -1, false);

                if (result != 0)
                {
                    task.End(TaskState.Failed, $"Unpack operation failed with exit code {result}");
                    return;
                }
            }

            // The archive is removed only after a successful unpack, so the next update downloads
            // a fresh one.
            targetFile.Delete();

            task.Description = "Fetching server data...";
            task.PushUpdates();

            string fullDataDir = Path.Combine(BaseDirectory, ServerDataDir);

            int gitResult;

            // A .git folder means an earlier clone exists and is pulled in place; otherwise the
            // repository is cloned into server-data under BaseDirectory.
            if (Directory.Exists(Path.Combine(fullDataDir, ".git")))
                gitResult = await Utilities.RunUtilityAsync(gitPath, "pull", fullDataDir);
            else
                gitResult = await Utilities.RunUtilityAsync(gitPath, $"clone {FiveMDataRepo} {ServerDataDir}", BaseDirectory);

            if (gitResult != 0)
            {
                // After the index is deleted and reset, the task still ends as Failed so the user
                // runs the update again; the reset's exit code is not checked.
                if (gitResult == 128)
                {
                    // "fatal: index file corrupt" or another statusline of this type - delete the "index" file to fix it

                    try
                    {
                        log.Warning("git index damaged, deleting...");

                        new FileInfo(Path.Combine(fullDataDir, ".git", "index")).Delete();

                        await Utilities.RunUtilityAsync(gitPath, "reset", fullDataDir);

                        task.End(TaskState.Failed, "The staging index for the data repository was damaged (code 128) - AMP has repaired the issue. Please update again.");

                        return;
                    }
                    catch { }
                }

                task.End(TaskState.Failed, $"Git operation finished with status {gitResult}");
                return;
            }

            string fxDataDir = Path.Combine(BaseDirectory, ServerDataDir, "resources", "AMPFiveMIntegrationServer");
            if (!Directory.Exists(fxDataDir))
                Directory.CreateDirectory(fxDataDir);

            // Passes server-data/user.cfg, admin.cfg and server.cfg to Utilities.TouchFile one
            // after another.
            Utilities.EnumerableFrom("user.cfg", "admin.cfg", "server.cfg").Select(cfg => Path.Combine(BaseDirectory, ServerDataDir, cfg)).ForEach(Utilities.TouchFile);

            // pull resource files (C# plugin) from this module's resource directory - this ensures that the file in the server-data directory is the same version as the CSharp plugin, as it is maintained (distributed) by us
            foreach (var file in new[] { "fxmanifest.lua", "AMPFiveMIntegrationServer.net.dll" })
            {
                // The source path is relative to the process working directory, not to
                // BaseDirectory.
                var sourcePath = Path.Combine("Plugins", "FiveMModule", "Resource", file);
                var targetPath = Path.Combine(fxDataDir, file);

                if (!File.Exists(sourcePath))
                {
                    // Files copied earlier in this loop stay in place when a later one is missing.
                    task.End(TaskState.Failed, "Resource files missing!");
                    return;
                }

                try
                {
                    // Overwrites any existing copy, so each update replaces the resource files.
                    File.Copy(sourcePath, targetPath, true);
                }
                catch (Exception ex)
                {
                    log.WriteException(ex);

                    task.End(TaskState.Failed, ex.Message);
                    return;
                }
            }

            task.End(TaskState.Finished);
        }
    }
}
