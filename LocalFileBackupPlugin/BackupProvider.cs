/*
 * Keeps zip backups of the instance's origin directory in a local store and, optionally, an S3
 * bucket, and restores them. Each archive has a JSON manifest beside it, and RefreshBackupList
 * rebuilds the in-memory list by merging local and bucket manifests by Id. TakeBackup and
 * RestoreBackup share a single-slot semaphore and do their work inside running tasks, stopping and
 * restarting the application around it as needed. PlanRemovals chooses which old backups to delete
 * before a new one is kept, both locally and in S3, and each finished or failed step raises the
 * matching event.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

using ModuleShared;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace LocalFileBackupPlugin
{
    /// <summary>
    /// Tells event handlers which operation a status change belongs to.
    /// </summary>
    public enum BackupAction
    {
        Archive,
        Restore,
        Delete,
        Upload,
        Download
    }

    /// <summary>
    /// Archives the origin directory into the store and back. Each archive has its manifest beside it
    /// as "&lt;Filename&gt;.json", locally and in the S3 bucket, so the list survives a restart.
    /// </summary>
    public class BackupProvider : IDisposable
    {
        private const long MB = 1024 * 1024;
        private readonly Settings settings;
        private readonly string originDirectory;
        private readonly IRunningTasksManager tasks;
        private readonly IPluginMessagePusher messages;
        private readonly ILogger log;
        private readonly IApplicationWrapper app;
        private readonly IPlatformInfo platform;
        private readonly IAMPInstanceInfo instanceInfo;
        /// <summary>
        /// One slot shared by backup and restore. Both take it with Wait(0), so a second request
        /// fails at once instead of queuing, and the running task's finally releases it.
        /// </summary>
        private readonly SemaphoreSlim busy = new(1, 1);
        /// <summary>
        /// Merged view of local and remote manifests. An entry stays here while its backup is
        /// stored in at least one place.
        /// </summary>
        private List<BackupManifest> backups = new();
        /// <summary>
        /// Created on first use by S3Client and disposed in Dispose.
        /// </summary>
        private AmazonS3Client? s3;
        // A new instance counts as dirty until its first backup.
        private bool dirty = true;

        public event EventHandler<BackupStatusChangeEventArgs>? BackupActionStarting;
        public event EventHandler<BackupStatusChangeEventArgs>? BackupActionComplete;
        public event EventHandler<BackupStatusChangeEventArgs>? BackupActionFailed;

        public BackupProvider(Settings settings, string originDirectory, IRunningTasksManager tasks, IPluginMessagePusher messages, ILogger log, IApplicationWrapper app, IPlatformInfo platform, IAMPInstanceInfo instanceInfo)
        {
            this.settings = settings;
            this.originDirectory = originDirectory;
            this.tasks = tasks;
            this.messages = messages;
            this.log = log;
            this.app = app;
            this.platform = platform;
            this.instanceInfo = instanceInfo;
            // Only applications that report user joins can mark the instance dirty. With other
            // applications, nothing sets dirty after the first successful backup, so later
            // DirtyOnly backups are skipped.
            if (app is IHasSimpleUserList users)
                users.UserJoins += App_UserJoins;
        }

        private void App_UserJoins(object? sender, UserEventArgs e) => dirty = true;

        public string StoragePath => Path.GetFullPath(Path.Combine(instanceInfo.InstanceDirectory, settings.Storage.StorePath));

        /// <summary>
        /// Archives are built here and then moved into the store. A blank setting builds them in
        /// the store directly, which makes the move unnecessary.
        /// </summary>
        private string StagingPath => string.IsNullOrWhiteSpace(settings.Storage.StagingPath) ? StoragePath : Path.GetFullPath(Path.Combine(instanceInfo.InstanceDirectory, settings.Storage.StagingPath));

        private string OriginPath => Path.GetFullPath(Path.Combine(instanceInfo.InstanceDirectory, originDirectory));

        /// <summary>
        /// Returns a snapshot sorted newest first, so callers don't see later changes to the list.
        /// </summary>
        public IEnumerable<BackupManifest> BackupList => backups.OrderByDescending(b => b.Timestamp).ToList();

        public bool AppRequiresStopForConsistentBackup => app is IQuiescable q && q.BackupRequiresServerStop;

        /// <summary>
        /// Every S3 path checks this before touching the client.
        /// </summary>
        private bool S3Configured => settings.Cloud.UseS3Storage && !string.IsNullOrWhiteSpace(settings.Cloud.S3ServiceURL);

        /// <summary>
        /// Must run before the other methods. It creates the store and staging directories that
        /// archiving and LocalArchive rely on, then loads the list.
        /// </summary>
        public Task InitAsync()
        {
            Directory.CreateDirectory(StoragePath);
            Directory.CreateDirectory(StagingPath);
            RefreshBackupList();
            return Task.CompletedTask;
        }

        public void RefreshBackupList()
        {
            // Keyed by manifest Id, so a backup present in both places ends up as one entry.
            var found = new Dictionary<Guid, BackupManifest>();
            foreach (var file in Directory.EnumerateFiles(StoragePath, "*.zip.json"))
            {
                var manifest = JsonConvert.DeserializeObject<BackupManifest>(File.ReadAllText(file))!;
                // A manifest whose archive has gone missing stays listed but is marked as not
                // local.
                manifest.StoredLocally = File.Exists(LocalArchive(manifest));
                // Cleared here and set again only if the bucket listing also has this Id.
                manifest.StoredRemotely = false;
                found[manifest.Id] = manifest;
            }
            if (S3Configured)
            {
                // Blocks on the asynchronous listing. An S3 error propagates out of this method
                // before the list is replaced, so the previous list stays in place.
                foreach (var remote in ListRemoteManifestsAsync().GetAwaiter().GetResult())
                {
                    if (found.TryGetValue(remote.Id, out var local))
                    {
                        local.StoredRemotely = true;
                        // The remote copy's key is taken, since downloads and deletes address the
                        // object by it.
                        local.RemoteStoreId = remote.RemoteStoreId;
                    }
                    else
                    {
                        remote.StoredLocally = false;
                        remote.StoredRemotely = true;
                        found[remote.Id] = remote;
                    }
                }
            }
            // Replaces the whole list at once, so only backups whose manifest files are found
            // survive a refresh.
            backups = found.Values.ToList();
        }

        /// <summary>
        /// The checks run synchronously and return a failure without starting a task; the work is
        /// queued only after the semaphore is taken. Local and S3 choose the destinations, and both
        /// may be set.
        /// </summary>
        public ActionResult TakeBackup(BackupManifest manifest, bool Local, bool S3, bool DirtyOnly, bool? BackupWhileRunning)
        {
            if (S3 && !S3Configured)
                return ActionResult.FailureReason("S3 storage is not enabled or has no service URL.");
            if (DirtyOnly && !dirty)
                return ActionResult.FailureReason("The backup was skipped: nobody has joined since the last backup.");
            if (!busy.Wait(0))
                return ActionResult.FailureReason("Another backup or restore is already running.");

            // True never stops the app, false always does, and null leaves it to the application.
            // For example, null with an IQuiescable app whose BackupRequiresServerStop is true
            // gives stop = true.
            bool stop = BackupWhileRunning == false || (BackupWhileRunning == null && AppRequiresStopForConsistentBackup);
            return tasks.RunAsync("Taking backup", manifest.Name, func: async task =>
            {
                // Recorded before stopping, so the app is restarted afterwards only if it was
                // Ready and this task stopped it.
                bool wasReady = app.State == ApplicationState.Ready;
                bool stopped = false;
                // The archive is written to staging first. For a local backup it is moved into the
                // store once room has been made.
                string archive = Path.Combine(StagingPath, manifest.Filename!);
                try
                {
                    BackupActionStarting?.Invoke(this, new(manifest, BackupAction.Archive));
                    if (stop && app.State != ApplicationState.Stopped)
                    {
                        await app.StopAndWaitAsync(settings.Limits.ShutdownTimeout * 1000);
                        stopped = true;
                    }

                    var files = CollectFiles();
                    // This is the uncompressed size, and both individual limits are checked
                    // against it before compressing. For example, MaxIndividualSizeMB 500 allows
                    // 500 × 1,048,576 = 524,288,000 bytes.
                    manifest.TotalSizeBytes = files.Sum(f => f.Length);
                    if (Local && manifest.TotalSizeBytes > settings.Limits.MaxIndividualSizeMB * MB)
                        throw new BackupException($"The backup would be larger than the individual backup limit of {settings.Limits.MaxIndividualSizeMB} MB.");
                    if (S3 && manifest.TotalSizeBytes > settings.Cloud.S3MaxIndividualSizeMB * MB)
                        throw new BackupException($"The backup would be larger than the individual S3 backup limit of {settings.Cloud.S3MaxIndividualSizeMB} MB.");

                    var result = await Utilities.CreateZipArchiveAsync(archive, new DirectoryInfo(OriginPath), files, manifest.TotalSizeBytes, settings.Limits.CompressionLevel, task: task, computeSha1: true);
                    manifest.CompressedSizeBytes = result.CompressedSizeBytes;
                    manifest.HashSHA1 = result.HashSHA1;
                    manifest.SourceOS = platform.OS;

                    if (Local)
                    {
                        // Room is planned from the new archive's compressed size among the backups
                        // that are currently local. The chosen old backups are deleted before the
                        // new one is moved in.
                        var removals = PlanRemovals(backups.Where(b => b.StoredLocally), manifest.CompressedSizeBytes, settings.Limits.MaxTotalSizeMB * MB, settings.Limits.MaxBackupCount, settings.Limits.ReplacePolicy)
                            ?? throw new BackupException("The local backup limits have been reached and the replacement policy does not allow making room.");
                        foreach (var old in removals)
                            DeleteLocalBackup(old.Id);
                        // Skipped when staging and store are the same directory, since the archive
                        // is already in place.
                        if (archive != LocalArchive(manifest))
                            File.Move(archive, LocalArchive(manifest), true);
                        archive = LocalArchive(manifest);
                        manifest.StoredLocally = true;
                        // Writing the manifest beside the archive is what lets RefreshBackupList
                        // find the backup after a restart.
                        SaveLocalManifest(manifest);
                        backups.Add(manifest);
                    }
                    if (S3)
                    {
                        // An S3-only backup still gets a list entry so it can be found by Id
                        // later.
                        if (!Local)
                            backups.Add(manifest);
                        await UploadCoreAsync(manifest, archive);
                    }
                    // Only a successful backup clears the flag. A failed one leaves it set, so a
                    // DirtyOnly retry still runs.
                    dirty = false;
                    BackupActionComplete?.Invoke(this, new(manifest, BackupAction.Archive));
                }
                catch (Exception ex)
                {
                    // BackupException messages are shown as they are; any other message gets a
                    // prefix.
                    var reason = ex is BackupException ? ex.Message : $"The backup failed: {ex.Message}";
                    log.Error(reason);
                    // The manifest stays listed only if it reached S3.
                    if (!manifest.StoredRemotely)
                        backups.Remove(manifest);
                    BackupActionFailed?.Invoke(this, new(manifest, BackupAction.Archive, reason));
                    task.End(TaskState.Failed, reason);
                }
                finally
                {
                    // Only a local backup that was stored keeps its archive.
                    if (!manifest.StoredLocally && File.Exists(archive))
                        File.Delete(archive);
                    // Released before the app is restarted, so a new request can take the slot
                    // while the app starts.
                    busy.Release();
                    if (stopped && wasReady)
                        await app.Start();
                }
            });
        }

        /// <summary>
        /// Works only from a local archive. The app is stopped, the archive is checked against its
        /// hash, and then it is extracted over the origin.
        /// </summary>
        public ActionResult RestoreBackup(BackupManifest manifest, bool DeleteExistingData)
        {
            if (!manifest.StoredLocally || !File.Exists(LocalArchive(manifest)))
                return ActionResult.FailureReason("The backup archive is not stored locally. Download it from S3 first.");
            if (!busy.Wait(0))
                return ActionResult.FailureReason("Another backup or restore is already running.");

            return tasks.RunAsync("Restoring backup", manifest.Name, func: async task =>
            {
                bool wasReady = app.State == ApplicationState.Ready;
                try
                {
                    // A restore always stops the app, whatever the settings, so files are not in
                    // use while they are replaced.
                    if (app.State != ApplicationState.Stopped)
                        await app.StopAndWaitAsync(settings.Limits.ShutdownTimeout * 1000);
                    // The hash is checked before anything is deleted, so a damaged archive leaves
                    // the current data untouched. Manifests without a hash skip the check.
                    if (manifest.HashSHA1 != null && HashFile(LocalArchive(manifest)) != manifest.HashSHA1)
                        throw new BackupException("The backup archive does not match its recorded SHA1 hash.");
                    // Without this, files missing from the archive remain beside the restored
                    // ones.
                    if (DeleteExistingData)
                        EmptyOrigin();
                    await Utilities.ExtractZipArchiveAsync(LocalArchive(manifest), OriginPath, overwriteExisting: true, extractTask: task, throwOnError: true);
                    BackupActionComplete?.Invoke(this, new(manifest, BackupAction.Restore));
                }
                catch (Exception ex)
                {
                    var reason = ex is BackupException ? ex.Message : $"The restore failed: {ex.Message}";
                    log.Error(reason);
                    BackupActionFailed?.Invoke(this, new(manifest, BackupAction.Restore, reason));
                    task.End(TaskState.Failed, reason);
                }
                finally
                {
                    busy.Release();
                    // Restarts whether or not the restore succeeded, as long as the app was Ready
                    // at the start.
                    if (wasReady)
                        await app.Start();
                }
            });
        }

        /// <summary>
        /// TakeBackup also calls this to make room. That is why it takes no semaphore, and why a
        /// Delete event is raised for each backup removed that way.
        /// </summary>
        public ActionResult DeleteLocalBackup(Guid BackupId)
        {
            var manifest = backups.FirstOrDefault(b => b.Id == BackupId && b.StoredLocally);
            if (manifest == null)
                return ActionResult.FailureReason("The supplied backup ID does not exist locally.");

            File.Delete(LocalArchive(manifest));
            File.Delete(LocalArchive(manifest) + ".json");
            manifest.StoredLocally = false;
            // A backup still in S3 keeps its list entry, now marked as remote only.
            if (!manifest.StoredRemotely)
                backups.Remove(manifest);
            BackupActionComplete?.Invoke(this, new(manifest, BackupAction.Delete));
            return ActionResult.Success;
        }

        /// <summary>
        /// Writes the flag to every stored copy of the manifest so it survives RefreshBackupList.
        /// PlanRemovals never chooses a sticky backup.
        /// </summary>
        public void SetBackupSticky(BackupManifest manifest, bool Sticky)
        {
            manifest.Sticky = Sticky;
            if (manifest.StoredLocally)
                SaveLocalManifest(manifest);
            if (manifest.StoredRemotely)
                PutRemoteManifestAsync(manifest).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Bad requests get an already-failed task back; a valid one uploads the local archive
        /// inside a running task.
        /// </summary>
        public async Task<RunningTask> UploadToS3(Guid BackupId)
        {
            var manifest = backups.FirstOrDefault(b => b.Id == BackupId);
            if (!S3Configured)
                return FailedTask("Upload to S3", "S3 storage is not enabled or has no service URL.");
            if (manifest == null || !manifest.StoredLocally)
                return FailedTask("Upload to S3", "The supplied backup ID does not exist locally.");
            // Compared against the uncompressed size, as TakeBackup does.
            if (manifest.TotalSizeBytes > settings.Cloud.S3MaxIndividualSizeMB * MB)
                return FailedTask("Upload to S3", $"The backup is larger than the individual S3 backup limit of {settings.Cloud.S3MaxIndividualSizeMB} MB.");

            await Task.Yield();
            return tasks.RunAsync("Uploading backup to S3", manifest.Name, func: async task =>
            {
                await UploadCoreAsync(manifest, LocalArchive(manifest));
                BackupActionComplete?.Invoke(this, new(manifest, BackupAction.Upload));
            });
        }

        public RunningTask DownloadFromS3(Guid BackupId)
        {
            // Only entries known to be in S3 can be downloaded. The object is written to the local
            // archive path.
            var manifest = backups.FirstOrDefault(b => b.Id == BackupId && b.StoredRemotely);
            if (!S3Configured || manifest == null)
                return FailedTask("Download from S3", "The supplied backup ID does not exist in S3.");

            return tasks.RunAsync("Downloading backup from S3", manifest.Name, func: async task =>
            {
                using (var response = await S3Client.GetObjectAsync(settings.Cloud.SanitisedBucketName, manifest.RemoteStoreId))
                    await response.WriteResponseStreamToFileAsync(LocalArchive(manifest), false, CancellationToken.None);
                // A download that fails the hash is deleted, so it is never marked as local.
                if (manifest.HashSHA1 != null && HashFile(LocalArchive(manifest)) != manifest.HashSHA1)
                {
                    File.Delete(LocalArchive(manifest));
                    task.End(TaskState.Failed, "The downloaded archive does not match its recorded SHA1 hash.");
                    return;
                }
                // The manifest file is written only after the hash check, so a later refresh lists
                // the backup as local.
                manifest.StoredLocally = true;
                SaveLocalManifest(manifest);
                BackupActionComplete?.Invoke(this, new(manifest, BackupAction.Download));
            });
        }

        public async Task<ActionResult> DeleteS3Backup(Guid BackupId)
        {
            var manifest = backups.FirstOrDefault(b => b.Id == BackupId && b.StoredRemotely);
            if (!S3Configured || manifest == null)
                return ActionResult.FailureReason("The supplied backup ID does not exist in S3.");

            await DeleteRemoteAsync(manifest);
            return ActionResult.Success;
        }

        /// <summary>
        /// The oldest non-sticky backups to delete so that one more of newSize fits the limits, or
        /// null when the policy does not allow making enough room.
        /// </summary>
        internal static List<BackupManifest>? PlanRemovals(IEnumerable<BackupManifest> stored, long newSize, long maxTotalBytes, int maxCount, Settings.BackupReplacePolicy policy)
        {
            // Materialised once, so the sums and counts below all see the same set.
            var existing = stored.ToList();
            // Sticky backups count toward the limits but are never removed. Candidates are ordered
            // oldest first.
            var candidates = existing.Where(b => !b.Sticky).OrderBy(b => b.Timestamp).ToList();
            var removals = new List<BackupManifest>();
            // True when the existing backups, minus those chosen for removal, plus the new one
            // stay within both the count limit and the total-size limit.
            bool Fits() => existing.Count - removals.Count + 1 <= maxCount && existing.Sum(b => b.CompressedSizeBytes) - removals.Sum(b => b.CompressedSizeBytes) + newSize <= maxTotalBytes;

            while (!Fits())
            {
                // Gives up when the policy is DoNothing, when the new backup alone exceeds the
                // total, when every non-sticky backup is already chosen, or when ReplaceOldest
                // would need a second removal. Example: sizes 100, 200, 300 oldest first, a
                // maximum of 550 and a new backup of 150 give 750, which is too big. Removing 100
                // leaves 650, still too big, so ReplaceOldest returns null; a policy that allows
                // more also removes 200 and fits at 450.
                if (policy == Settings.BackupReplacePolicy.DoNothing || newSize > maxTotalBytes || removals.Count == candidates.Count
                    || (policy == Settings.BackupReplacePolicy.ReplaceOldest && removals.Count == 1))
                    return null;
                removals.Add(candidates[removals.Count]);
            }
            // An empty list means the new backup already fits.
            return removals;
        }

        /// <summary>
        /// Files under the origin up to the traversal depth, leaving out the backup store and, with
        /// automatic exclusions on, the names and wildcards listed in each directory's .autoExclude.
        /// </summary>
        private List<FileInfo> CollectFiles()
        {
            var files = new List<FileInfo>();
            // Trimmed so they compare equal to FullName, which has no trailing separator.
            var skip = new[] { StoragePath, StagingPath }.Select(p => p.TrimEnd(Path.DirectorySeparatorChar)).ToHashSet();
            // An explicit stack replaces recursion, and the origin is depth 0.
            var pending = new Stack<(DirectoryInfo Directory, int Depth)>();
            pending.Push((new DirectoryInfo(OriginPath), 0));
            while (pending.Count > 0)
            {
                var (directory, depth) = pending.Pop();
                var excludeFile = Path.Combine(directory.FullName, ".autoExclude");
                // An .autoExclude file applies only to entries in its own directory, not to deeper
                // directories. Blank lines are ignored, and each remaining line is turned into a
                // pattern by Wildcard.ToRegex and matched against entry names.
                var excludes = settings.Limits.UseAutomaticExclusions && File.Exists(excludeFile)
                    ? File.ReadAllLines(excludeFile).Where(l => !string.IsNullOrWhiteSpace(l)).Select(Wildcard.ToRegex).ToList()
                    : new();
                foreach (var entry in directory.EnumerateFileSystemInfos())
                {
                    // An excluded directory, or the store or staging directory, is skipped whole,
                    // so nothing inside it is collected.
                    if (excludes.Any(e => e.IsMatch(entry.Name)) || skip.Contains(entry.FullName))
                        continue;
                    // A subdirectory is entered only while depth is below the limit. With a limit
                    // of 1, files in origin/a are collected, but origin/a/b is not entered.
                    if (entry is FileInfo file)
                        files.Add(file);
                    else if (entry is DirectoryInfo subdirectory && depth < settings.Limits.MaxDirectoryTraversalDepth)
                        pending.Push((subdirectory, depth + 1));
                }
            }
            return files;
        }

        /// <summary>
        /// Deletes everything under the origin except the backup store and staging directories.
        /// </summary>
        private void EmptyOrigin(DirectoryInfo? directory = null)
        {
            // Trimmed to match FullName.
            var keep = new[] { StoragePath, StagingPath }.Select(p => p.TrimEnd(Path.DirectorySeparatorChar)).ToList();
            foreach (var entry in (directory ?? new DirectoryInfo(OriginPath)).EnumerateFileSystemInfos())
            {
                if (keep.Contains(entry.FullName))
                    continue;
                // A directory that contains the store or staging directory is emptied recursively
                // instead of deleted. For example, with the store at origin/Backups/Local,
                // origin/Backups is entered, Local is kept and its siblings are deleted. The added
                // separator stops a sibling such as origin/Backups2 from matching.
                if (entry is DirectoryInfo subdirectory && keep.Any(k => k.StartsWith(entry.FullName + Path.DirectorySeparatorChar)))
                    EmptyOrigin(subdirectory);
                else if (entry is DirectoryInfo other)
                    other.Delete(true);
                else
                    entry.Delete();
            }
        }

        /// <summary>
        /// Requires Filename to be set. The manifest file's path is this path plus ".json".
        /// </summary>
        private string LocalArchive(BackupManifest manifest) => Path.Combine(StoragePath, manifest.Filename!);

        private void SaveLocalManifest(BackupManifest manifest) => File.WriteAllText(LocalArchive(manifest) + ".json", JsonConvert.SerializeObject(manifest, Formatting.Indented));

        /// <summary>
        /// Lowercase hex of the file's SHA1, the form compared with manifest.HashSHA1.
        /// </summary>
        private static string HashFile(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA1.HashData(stream)).ToLowerInvariant();
        }

        /// <summary>
        /// Lets methods that must return a RunningTask report a rejected request through the tasks
        /// manager.
        /// </summary>
        private RunningTask FailedTask(string name, string reason)
        {
            var task = tasks.CreateTask(name);
            task.End(TaskState.Failed, reason);
            return task;
        }

        /// <summary>
        /// Built on first use from the settings as they are then, and reused afterwards, so later
        /// changes to the S3 settings don't reach it. A blank region is passed as null.
        /// </summary>
        private AmazonS3Client S3Client => s3 ??= new AmazonS3Client(new BasicAWSCredentials(settings.Cloud.S3AccessKey, settings.Cloud.S3SecretKey), new AmazonS3Config
        {
            ServiceURL = settings.Cloud.S3ServiceURL,
            ForcePathStyle = settings.Cloud.S3ForcePathStyle,
            AuthenticationRegion = string.IsNullOrWhiteSpace(settings.Cloud.S3AuthenticationRegion) ? null : settings.Cloud.S3AuthenticationRegion,
            // The SDK's default checksums are refused by most S3-compatible services.
            RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
            ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED
        });

        /// <summary>
        /// Makes room in the bucket, uploads the archive under its file name, then writes the
        /// manifest beside it.
        /// </summary>
        private async Task UploadCoreAsync(BackupManifest manifest, string archive)
        {
            // The manifest itself is left out, so a re-upload doesn't count against its own space.
            var remote = backups.Where(b => b.StoredRemotely && b != manifest);
            var removals = PlanRemovals(remote, manifest.CompressedSizeBytes, settings.Cloud.S3MaxTotalSizeMB * MB, settings.Cloud.S3MaxBackupCount, settings.Cloud.ReplaceS3Policy)
                ?? throw new BackupException("The S3 backup limits have been reached and the replacement policy does not allow making room.");
            foreach (var old in removals)
                await DeleteRemoteAsync(old);

            var request = new PutObjectRequest
            {
                BucketName = settings.Cloud.SanitisedBucketName,
                Key = manifest.Filename,
                FilePath = archive,
                DisablePayloadSigning = settings.Cloud.S3DisablePayloadSigning,
                // Chunked uploads over plain http are stored with their framing by some services.
                UseChunkEncoding = false
            };
            // The setting's member name is looked up as a static field of the SDK's
            // S3StorageClass, so the two names must match. None leaves the bucket's default class.
            if (settings.Cloud.S3StorageClass != Settings.S3StorageClasses.None)
                request.StorageClass = (S3StorageClass)typeof(S3StorageClass).GetField(settings.Cloud.S3StorageClass.ToString())!.GetValue(null)!;
            await S3Client.PutObjectAsync(request);
            // PutRemoteManifestAsync and DeleteRemoteAsync build their keys from RemoteStoreId.
            manifest.RemoteStoreId = manifest.Filename;
            manifest.StoredRemotely = true;
            // For archive names ending in ".zip", the manifest key ends in ".zip.json", which is
            // the suffix ListRemoteManifestsAsync looks for.
            await PutRemoteManifestAsync(manifest);
            // Saved again so the local manifest records StoredRemotely and RemoteStoreId.
            if (manifest.StoredLocally)
                SaveLocalManifest(manifest);
        }

        /// <summary>
        /// The full manifest is serialized, including its storage flags, which RefreshBackupList
        /// resets when it reads the manifest back.
        /// </summary>
        private Task PutRemoteManifestAsync(BackupManifest manifest) => S3Client.PutObjectAsync(new PutObjectRequest
        {
            BucketName = settings.Cloud.SanitisedBucketName,
            Key = manifest.RemoteStoreId + ".json",
            ContentBody = JsonConvert.SerializeObject(manifest, Formatting.Indented),
            UseChunkEncoding = false
        });

        /// <summary>
        /// Deletes the archive and its manifest, then keeps the list entry only if a local copy
        /// remains. UploadCoreAsync also calls this to make room.
        /// </summary>
        private async Task DeleteRemoteAsync(BackupManifest manifest)
        {
            await S3Client.DeleteObjectAsync(settings.Cloud.SanitisedBucketName, manifest.RemoteStoreId);
            await S3Client.DeleteObjectAsync(settings.Cloud.SanitisedBucketName, manifest.RemoteStoreId + ".json");
            manifest.StoredRemotely = false;
            if (manifest.StoredLocally)
                SaveLocalManifest(manifest);
            else
                backups.Remove(manifest);
            BackupActionComplete?.Invoke(this, new(manifest, BackupAction.Delete));
        }

        private async Task<List<BackupManifest>> ListRemoteManifestsAsync()
        {
            var manifests = new List<BackupManifest>();
            var listing = await S3Client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = settings.Cloud.SanitisedBucketName });
            // Only manifest keys are read, each with its own GET. A null object list is treated as
            // empty.
            foreach (var item in (listing.S3Objects ?? new()).Where(o => o.Key.EndsWith(".zip.json")))
            {
                using var response = await S3Client.GetObjectAsync(settings.Cloud.SanitisedBucketName, item.Key);
                using var reader = new StreamReader(response.ResponseStream);
                manifests.Add(JsonConvert.DeserializeObject<BackupManifest>(await reader.ReadToEndAsync())!);
            }
            return manifests;
        }

        /// <summary>
        /// Unsubscribes so the application no longer calls into this provider.
        /// </summary>
        public void Dispose()
        {
            if (app is IHasSimpleUserList users)
                users.UserJoins -= App_UserJoins;
            s3?.Dispose();
        }

        /// <summary>
        /// A failure whose message is shown to the user as it is.
        /// </summary>
        private sealed class BackupException(string message) : Exception(message);
    }
}
