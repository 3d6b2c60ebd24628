/*
 * Wraps a backup manifest for event subscribers, exposing only its id as a string, its filename
 * and its automatic flag, plus an optional reason that defaults to empty.
 */
using System;

namespace LocalFileBackupPlugin
{
	public class BackupActionCompleteEventArgs : EventArgs
	{
		public BackupActionCompleteEventArgs(BackupManifest Manifest, string Reason = "")
		{
			this.Manifest = Manifest;
			this.Reason = Reason;
		}

		private BackupManifest Manifest { get; }

		public string Reason { get; }

		public string Id => Manifest.Id.ToString();

		public string Filename => Manifest.Filename;

		public bool WasCreatedAutomatically => Manifest.CreatedAutomatically;
	}
}
