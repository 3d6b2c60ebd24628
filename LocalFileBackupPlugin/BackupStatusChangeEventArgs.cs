/*
 * Event data carrying a backup manifest, the action applied to it and an optional reason, all
 * fixed at construction.
 */
using System;

namespace LocalFileBackupPlugin
{
    public class BackupStatusChangeEventArgs : EventArgs
    {
        public BackupStatusChangeEventArgs(BackupManifest Manifest, BackupAction Action, string Reason = null)
        {
            this.Manifest = Manifest;
            this.Action = Action;
            this.Reason = Reason;
        }

        public BackupManifest Manifest { get; }
        public BackupAction Action { get; }
        public string Reason { get; }
    }
}
