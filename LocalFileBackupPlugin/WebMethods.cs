/*
 * Exposes backup operations as permission-gated JSON methods, each of which hands its work to one
 * shared backup provider. Restore and stickiness calls first look the backup id up in the
 * provider's current list and return a failure result when it is absent, while the S3 and delete
 * calls pass the id straight through. Taking a backup builds a new manifest from the caller's
 * input and the current session before handing it to the provider.
 */
using ModuleShared;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LocalFileBackupPlugin
{
    public class WebMethods : WebMethodsBase
    {
		/// <summary>
		/// Each member names a permission under the Backups node, and the RequiresPermissions
		/// attribute on each method below checks one of them.
		/// </summary>
		[PermissionNodeName("Backups")]
		public enum BackupPermissions
		{
			ViewBackupsList,
			CreateBackup,
			DeleteBackup,
			RestoreBackup,
			ToggleStickiness,
			ArchiveBackup,
			TransferBackup
		}

		private readonly BackupProvider provider;
        /// <summary>
        /// Stamped as the module name on every manifest that TakeBackup creates.
        /// </summary>
        private readonly string moduleName;
        private readonly ILogger log;
        private readonly IRunningTasksManager tasks;

        public WebMethods(BackupProvider provider, string moduleName, ILogger log, IRunningTasksManager tasks)
        {
            this.provider = provider;
            this.moduleName = moduleName;
            this.log = log;
            this.tasks = tasks;
        }

        [JSONMethod, RequiresPermissions(BackupPermissions.ViewBackupsList)]
        public void RefreshBackupList() => provider.RefreshBackupList();

        [JSONMethod, RequiresPermissions(BackupPermissions.TransferBackup)]
        public Task<RunningTask> UploadToS3(Guid BackupId) => provider.UploadToS3(BackupId);

        [JSONMethod, RequiresPermissions(BackupPermissions.TransferBackup)]
        public RunningTask DownloadFromS3(Guid BackupId) => provider.DownloadFromS3(BackupId);

        [JSONMethod, RequiresPermissions(BackupPermissions.DeleteBackup)]
        public Task<ActionResult> DeleteFromS3(Guid BackupId) => provider.DeleteS3Backup(BackupId);

        [JSONMethod, RequiresPermissions(BackupPermissions.ViewBackupsList)]
        public IEnumerable<BackupManifest> GetBackups() => provider.BackupList;

        [JSONMethod, RequiresPermissions(BackupPermissions.ViewBackupsList)]
        public bool BackupWillStopServer() => provider.AppRequiresStopForConsistentBackup;

        [JSONMethod, RequiresPermissions(BackupPermissions.RestoreBackup)]
        public ActionResult RestoreBackup(Guid BackupId, bool DeleteExistingData = false)
        {
			// The lookup searches only the provider's in-memory backup list, so a backup must
			// already appear there to be restored.
			var manifest = provider.BackupList.FirstOrDefault(l => l.Id.Equals(BackupId));
			if (manifest == null)
				return ActionResult.FailureReason("The supplied backup ID does not exist.");

			return provider.RestoreBackup(manifest, DeleteExistingData);
		}

        [JSONMethod, RequiresPermissions(BackupPermissions.DeleteBackup)]
        public ActionResult DeleteLocalBackup(Guid BackupId) => provider.DeleteLocalBackup(BackupId);

        [JSONMethod, RequiresPermissions(BackupPermissions.ToggleStickiness)]
        public ActionResult SetBackupSticky(Guid BackupId, bool Sticky)
        {
            var manifest = provider.BackupList.FirstOrDefault(l => l.Id.Equals(BackupId));
			if (manifest == null)
				return ActionResult.FailureReason("The supplied backup ID does not exist.");

			provider.SetBackupSticky(manifest, Sticky);
			return ActionResult.Success;
		}

		[JSONMethod, RequiresPermissions(BackupPermissions.CreateBackup)]
		public ActionResult TakeBackup(string Title, string Description, bool Sticky, bool Local = true, bool S3 = false, bool WasCreatedAutomatically = false, bool DirtyOnly = false, bool? BackupWhileRunning = null)
		{
			// A backup needs at least one target, so asking for neither falls back to local
			// storage: Local=false with S3=false becomes Local=true.
			if (!Local && !S3)
				Local = true;

			// A blank or whitespace title becomes "Manual Backup", and with no current session
			// TakenBy is recorded as SYSTEM.
			var bkup = new BackupManifest
			{
				Name = string.IsNullOrWhiteSpace(Title) ? "Manual Backup" : Title,
				Description = Description,
				TakenBy = AmpSession.Current?.Username ?? "SYSTEM",
				Sticky = Sticky,
				ModuleName = moduleName,
				CreatedAutomatically = WasCreatedAutomatically,
			};

			// A null BackupWhileRunning is passed through unchanged, leaving the choice to the
			// provider.
			return  provider.TakeBackup(bkup, Local, S3, DirtyOnly, BackupWhileRunning);
		}
	}
}
