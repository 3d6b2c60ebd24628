/*
 * Describes one backup archive as a JSON-serializable record: its identity, optional parent
 * manifest, who took it, sizes before and after compression, where copies are stored, and the
 * metadata needed to restore it.
 */
using System;
using Newtonsoft.Json;
using ModuleShared;

namespace LocalFileBackupPlugin
{
    public class BackupManifest
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid? ParentManifest { get; set; }
        public string ModuleName { get; set; }
        /// <summary>
        /// Filename is computed from Timestamp and Id, so it is not serialized; changing either
        /// property after saving changes the computed name. The Id is written as 32 hex digits
        /// without hyphens.
        /// </summary>
        [JsonIgnore]
        public string? Filename => $"{Timestamp:yyyyMMdd-HHmmss}-{Id:N}.zip";
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public string TakenBy { get; set; }
        public bool CreatedAutomatically { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// JSON meta data required to restore module data from this backup
        /// </summary>
        public string META { get; set; }
        public long TotalSizeBytes { get; set; }
        public long CompressedSizeBytes { get; set; }
        public bool Sticky { get; set; }
        public SupportedOS SourceOS { get; set; }
        public bool StoredLocally { get; set; }
        public bool StoredRemotely { get; set; }
        public string RemoteStoreId { get; set; }
        /// <summary>
        /// SHA1 hash of the compressed backup file
        /// </summary>
        public string? HashSHA1 { get; set; }
    }
}
