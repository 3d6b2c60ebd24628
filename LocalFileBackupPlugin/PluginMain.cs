using FileManagerPlugin;

using ModuleShared;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LocalFileBackupPlugin
{
    public sealed class PluginMain : AMPPlugin, IDisposable
    {
        /// <summary>
        /// Raised whenever a backup has started
        /// </summary>
        [ScheduleableEvent("A backup has started.")]
		public event EventHandler<BackupActionCompleteEventArgs>? BackupStarting;

		/// <summary>
		/// Raised whenever a backup has failed
		/// </summary>
		[ScheduleableEvent("A backup has failed.")]
        public event EventHandler<BackupActionCompleteEventArgs>? BackupFailed;

        /// <summary>
        /// Raised whenever an archiving operation is complete.
        /// </summary>
        [ScheduleableEvent("A backup finishes archiving.")]
        public event EventHandler<BackupActionCompleteEventArgs>? TakeBackupComplete;

        /// <summary>
        /// Raised specifically for backups created by the backup schedule
        /// </summary>
        [ScheduleableEvent("A scheduled backup finishes archiving.")]
        public event EventHandler<BackupActionCompleteEventArgs>? ScheduledBackupComplete;

        /// <summary>
        /// Raised whenever a backup has been restored
        /// </summary>
        [ScheduleableEvent("A backup finishes restoring.")]
        public event EventHandler<BackupActionCompleteEventArgs>? RestoreBackupComplete;

        private readonly Settings settings;
        private readonly WebMethods methods;
        private readonly BackupProvider provider;
        private readonly ILogger log;
		private readonly IFeatureManager features;
		private readonly IRunningTasksManager tasks;
        private readonly IApplicationWrapper app;
        private readonly IPluginMessagePusher messages;
		private IVirtualDirectoryService? vds;

		public PluginMain(ILogger log, IConfigSerializer config, IPlatformInfo currentPlatform, IRunningTasksManager tasks, IFeatureManager features, IApplicationWrapper app, IPluginMessagePusher messages, IAMPInstanceInfo instanceInfo)
        {
            settings = config.Load<Settings>("");
            // Backups are taken from the application's base directory unless the storage settings
            // explicitly turn on the origin override.
            var originDirectory = settings.Storage.OverrideOriginDirectory ? settings.Storage.OriginDirectory : app.BaseDirectory;
            provider = new BackupProvider(settings, originDirectory, tasks, messages, log, app, currentPlatform, instanceInfo);
            // The namespace of the concrete application wrapper type becomes the ModuleName
            // stamped on every manifest created through these web methods.
            methods = new WebMethods(provider, app.GetType().Namespace!, log, tasks);
			this.features = features;
            this.log = log;
            this.tasks = tasks;
            this.app = app;
            this.messages = messages;
            // Invoke our events when the provider raises them
            provider.BackupActionComplete += Provider_BackupActionComplete;
            provider.BackupActionStarting += Provider_BackupActionStarting;
            provider.BackupActionFailed += Provider_BackupActionFailed;
        }

		private void Provider_BackupActionFailed(object? sender, BackupStatusChangeEventArgs e)
		{
			// The failure is raised as a schedulable event and also pushed as a plugin message
			// carrying the backup name and reason.
			BackupFailed?.Invoke(this, new(e.Manifest, e.Reason));
			messages.Push("BackupFailed", new { e.Manifest.Name, e.Reason }, -1, "LocalFileBackup.Backup.ViewBackupsList");
        }

        private void Provider_BackupActionStarting(object? sender, BackupStatusChangeEventArgs e)
		{
			BackupStarting?.Invoke(this, new(e.Manifest, e.Reason));
		}

		private void Provider_BackupActionComplete(object? sender, BackupStatusChangeEventArgs e)
        {

            // Only Archive and Restore raise completion events; any other action is ignored.
            switch (e.Action)
            {
                case BackupAction.Archive:
                    TakeBackupComplete?.Invoke(this, new(e.Manifest));
                    // A scheduled backup raises both events, TakeBackupComplete first and
                    // ScheduledBackupComplete second.
                    if(e.Manifest.CreatedAutomatically)
                    {
                        ScheduledBackupComplete?.Invoke(this, new(e.Manifest));
                    }
                    break;

                case BackupAction.Restore:
					RestoreBackupComplete?.Invoke(this, new(e.Manifest));
					break;
			}
        }

        public override bool HasFrontendContent => true;

        public override IEnumerable<SettingStore> SettingStores => [settings];

        public override async Task<WebMethodsBase> InitAsync()
		{
			// The feature is registered before provider init, so it is still registered if init
			// throws below.
			features.RegisterFeature(provider);
            try
            {
                await provider.InitAsync();
            }
            catch (Exception ex)
            {
                // Never let a provider init failure tear the plugin down: keep the web methods and
                // settings store live so a missing/misconfigured backup path can still be fixed from
                // the UI instead of becoming a silent "plugin not loaded" dead end.
                log.Error($"Backup plugin initialisation encountered an error: {ex.Message}. The plugin has loaded and its settings remain editable.");
                log.WriteException(ex);
            }
			return methods;
		}

        /// <summary>
        /// Surfaces a warning on the backup tasks when the running application can't be backed up
        /// consistently with the server running, so the scheduler can warn or disable the option.
        /// </summary>
        public static string? GetBackupTaskNotice(object? instance)
        {
            // Returns a notice only when the application implements IQuiescable and reports that
            // it must be stopped. A null result means no warning is shown.
            if (instance is PluginMain plugin && plugin.app is IQuiescable q && q.BackupRequiresServerStop)
            {
                return "This application does not support live backups. Leave 'Backup While Running' off so the server is stopped and restarted for a consistent backup. Enabling it may produce a corrupt or unusable backup, which is not supported.";
            }
            return null;
        }

        /// <summary>
        /// Takes a backup.
        /// </summary>
        /// <param name="Local">If true, the backup is stored on the local machine.</param>
        /// <param name="S3">If true, the backup is stored on an S3 storage provider.</param>
        /// <param name="Sticky">If true, the backup cannot be deleted by the backup retention policy.</param>
        /// <param name="DirtyOnly">If true, a backup is only taken if the server has been joined since it last started.</param>
        /// <param name="BackupWhileRunning">If true, the backup is taken with the server left running rather than stopped.</param>
        [ScheduleableTask("Take a backup", "Backups", null, false, false, null, null, nameof(GetBackupTaskNotice))]
		public ActionResult TakeBackup(TriggerInfo source, [ParameterDescription("Whether to store the backup locally.")] bool Local = true, [ParameterDescription("Whether to store the backup in S3.")] bool S3 = false, [ParameterDescription("A 'sticky' backup will not be automatically deleted by retention policies.")] bool Sticky = false, [ParameterDescription("A server is 'dirty' if AMP sees a player join since the last time a backup was taken or if the instance has been fully restarted.")] bool DirtyOnly = false, [ParameterDescription("Back up while the server is running instead of stopping it. Unsupported for applications without live-backup support and may produce a corrupt backup.")] bool BackupWhileRunning = false, [ParameterDescription("Start the server after the backup even if it wasn't running beforehand.")] bool RestartEvenIfNotRunning = false)
        {
            // WasCreatedAutomatically is passed as true, so completion of this backup also raises
            // ScheduledBackupComplete.
            var backupTask = methods.TakeBackup("Scheduled Backup", source.Description!, Sticky, Local, S3, true, DirtyOnly, BackupWhileRunning);
            // Without the forced restart, the backup task is returned unchanged and no start is
            // attempted here.
            if (!RestartEvenIfNotRunning)
                return backupTask;
            // Wraps the backup in a new task so the start can follow only after archiving has
            // finished.
            return tasks.RunAsync(async (task) =>
            {
                // A result that isn't a RunningTask has nothing to wait for, so the start check
                // runs straight away.
                if (backupTask is RunningTask rt)
                    await rt.WaitForCompletionAsync();
                // Ready means the server is already running, so Start is called only when it is in
                // any other state.
                if (app.State != ApplicationState.Ready)
                    await app.Start();
                task.End(TaskState.Finished);
            });
        }

        /// <summary>
        /// Takes a sticky backup. Use <see cref="TakeBackup"/> instead.
        /// </summary>
        /// <param name="Local">If true, the backup is stored on the local machine.</param>
        /// <param name="S3">If true, the backup is stored on an S3 storage provider.</param>
        /// <param name="DirtyOnly">If true, a backup is only taken if the server has been joined since it last started.</param>
        [ScheduleableTask("Take a sticky backup", "Backups")]
        [Obsolete("This method is deprecated, use TakeBackup instead.")]
		public ActionResult TakeStickyBackup(TriggerInfo source, bool Local = true, bool S3 = false, bool DirtyOnly = false) => methods.TakeBackup("Scheduled Backup", source.Description!, true, Local, S3, true, DirtyOnly);

		/// <summary>
		/// Takes a backup using a task that stops the server before starting the backup, then starts the server afterwards.
		/// </summary>
		/// <param name="Local">If true, the backup is stored on the local machine.</param>
		/// <param name="S3">If true, the backup is stored on an S3 storage provider.</param>
		/// <param name="DirtyOnly">If true, a backup is only taken if the server has been joined since it last started.</param>
		/// <param name="Sticky">If true, the backup cannot be deleted by the backup retention policy.</param>
		/// <param name="RestartEvenIfNotRunning">Forces the server to start after the backup even if it wasn't running beforehand.</param>
		[ScheduleableTask("Shut the server down, take a backup, and start it up again.", "Backups")]
		[Obsolete("Use TakeBackup instead; server stopping is governed by the 'Back up while the server is running' setting.")]
		public ActionResult TakeBackupWhileDown(TriggerInfo source, [ParameterDescription("Whether to restart the server even if it's not running.")] bool RestartEvenIfNotRunning, [ParameterDescription("Whether to store the backup locally.")] bool Local = true, [ParameterDescription("Whether to store the backup in S3.")] bool S3 = false, [ParameterDescription("A 'sticky' backup will not be automatically deleted by retention policies.")] bool Sticky = false, [ParameterDescription("A server is 'dirty' if AMP sees a player join since the last time a backup was taken or if the instance has been fully restarted.")] bool DirtyOnly = false) => tasks.RunAsync(async (task) =>
        {
            // Captured before the stop, because afterwards the state no longer shows whether the
            // server should come back up.
            bool wasRunning = app.State == ApplicationState.Ready;
            if (app.State != ApplicationState.Stopped)
                await app.StopAndWaitAsync(settings.Limits.ShutdownTimeout * 1000);

            // BackupWhileRunning is passed as true because this task stops and starts the server
            // itself.
            var backupTask = methods.TakeBackup("Scheduled Backup", source.Description!, Sticky, Local, S3, true, DirtyOnly, true);
            if (backupTask is RunningTask rt)
            {
                await rt.WaitForCompletionAsync();
            }
            // Restarts only a server that was Ready before the stop, unless a restart is forced.
            if (wasRunning || RestartEvenIfNotRunning)
            {
                await app.Start();
            }

            // Always ends as Completed; this task does not inspect the backup's own outcome.
            task.End(TaskState.Finished);
        });

		/// <summary>
		/// Restores a backup by ID.
		/// </summary>
		/// <param name="BackupId">The backup ID to restore from.</param>
		[ScheduleableTask("Restore a backup", "Backups")]
		public ActionResult RestoreBackup(string BackupId)
		{
			// The scheduler supplies the id as a string, so a malformed value returns a failure
			// result instead of throwing.
			if (!Guid.TryParse(BackupId, out var guid))
				return ActionResult.FailureReason("The supplied backup ID is not a valid GUID.");

			return methods.RestoreBackup(guid);
		}

        public override async Task PostInitAsync()
        {
            // Provide a VirtualDirectory for the provider storage area if the file manager is around...
            if (settings.Storage.UseVDS)
            {
                vds = features.RequestFeature<IVirtualDirectoryService>();
                try
                {
                    vds?.RegisterDirectory("LocalBackups", new(provider.StoragePath));
                }
                catch(Exception ex)
                {
					// A registration failure is logged and not rethrown, so post-init still
					// completes.
					log.Error($"Unable to add default directory store of {provider.StoragePath} (is the path format valid?) - {ex.Message}");
					log.WriteExceptionDebug(ex);
                }
			}
        }

        public void Dispose()
        {
            provider?.Dispose();
        }
    }
}
