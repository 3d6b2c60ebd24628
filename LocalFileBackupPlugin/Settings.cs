/*
 * Holds the backup plugin's settings as one Settings object with three sections, each created with
 * its defaults: local limits, storage paths, and S3 cloud options. Attributes on each field give
 * its label, description, unit suffix and sort order. The local and S3 replace-policy fields share
 * one enum, so both kinds of limit offer the same three choices. The storage-paths section carries
 * no grouping or WebSetting attributes.
 */
using ModuleShared;

using System;
using System.ComponentModel;
using System.Configuration;
using System.IO.Compression;

namespace LocalFileBackupPlugin
{
    [Description("Backups")]
    public class Settings : SettingStore
    {
        /// <summary>
        /// Used by both the local and the S3 limits to decide what happens when a new backup would
        /// exceed them.
        /// </summary>
        public enum BackupReplacePolicy
        {
            [EnumDisplayName("Do Nothing", "Backups will be skipped entirely if there isn't enough free space, and backups must be periodically deleted manually.")]
            DoNothing,
            /// <summary>
            /// The member name ReplaceOldest differs from its label "Delete Single Oldest", so code
            /// and display text use different wording for the same choice.
            /// </summary>
            [EnumDisplayName("Delete Single Oldest", "Only deletes the oldest backup. If this isn't enough to make space, no backup is taken and no deletion occurs.")]
            ReplaceOldest,
            /// <summary>
            /// The only difference from ReplaceOldest is that more than one backup may be deleted.
            /// In both cases nothing is deleted when the new backup still cannot fit.
            /// </summary>
            [EnumDisplayName("Delete Multiple", "Keeps deleting as many backups as are necessary to make room for a new one. If the new backup is larger than the total backup limit, no deletion or backup takes place.")]
            KeepDeleting
        }

        /// <summary>
        /// Enumerates the various S3 storage classification options.
        /// See the AWS API documentation for details about the classes.
        /// </summary>
        public enum S3StorageClasses
        {
            /// <summary>
            /// None is the first member, so it is the enum's default value. The field itself
            /// defaults to Standard.
            /// </summary>
            None,
            Standard,
            IntelligentTiering,
            OneZoneInfrequentAccess,
            Glacier,
            DeepArchive,
            StandardInfrequentAccess,
            ReducedRedundancy,
            Snow,
            Outposts,
            GlacierInstantRetrieval
        }

        /// <summary>
        /// The values are numbered explicitly, so stored settings keep their meaning if members are
        /// reordered.
        /// </summary>
        public enum S3UtilisationMode
        {
            /// <summary>
            /// Both members have empty description text, unlike the replace-policy members.
            /// </summary>
            [EnumDisplayName("Upload all backups", "")]
            UploadAllBackups = 0,
            [EnumDisplayName("Manual only", "")]
            Manual = 1,
        }

        [Description("Backups")]
        [SettingsGroupName("Local:storage")]
        public class BackupLimits : SettingSectionStore
        {
            /// <summary>
            /// With the DoNothing default, a backup that would pass a limit is skipped and old
            /// backups are not removed.
            /// </summary>
            [WebSetting("Backup Replacement Policy", "What action should be taken if the backup limit is reached and a new backup is started")]
            public BackupReplacePolicy ReplacePolicy = BackupReplacePolicy.DoNothing;

			/// <summary>
			/// CompressionLevel is the System.IO.Compression enum, so the other choices are
			/// Fastest, NoCompression and SmallestSize.
			/// </summary>
			[WebSetting("Backup Compression Level", "What level of compression to apply to newly created backups. Lower levels of compressison require less CPU time to create and extract, but result in larger files.", Order: 2)]
            public CompressionLevel CompressionLevel = CompressionLevel.Optimal;

            /// <summary>
            /// 20280 MB is about 19.8 GB (20280 / 1024). It is exactly twice the 10140 MB
            /// individual limit, so two backups at the individual limit fit in the total.
            /// </summary>
            [WebSetting("Backup Space Limit (MB)", "The maximum amount of disk space to allow for all locally stored backups", Suffix: "MB", Order: 10)]
            public int MaxTotalSizeMB = 20280;

            /// <summary>
            /// The individual limit is measured uncompressed, so a compressed archive can be well
            /// under this figure.
            /// </summary>
            [WebSetting("Individual Backup Limit (MB)", "The maximum amount of disk space (uncompressed) to allow for a single backup", Suffix:"MB", Order: 10)]
            public int MaxIndividualSizeMB = 10140;

            /// <summary>
            /// Applies independently of the size limits.
            /// </summary>
            [WebSetting("Backup Count Limit", "The maximum number of backups to store irrespective of size", Suffix: "backups", Order: 10)]
            public int MaxBackupCount = 28;

            /// <summary>
            /// Carries no WebSetting attribute, so it is not exposed as a web setting.
            /// </summary>
            public int MaxDirectoryTraversalDepth = 8;

            /// <summary>
            /// Order 1 and Order 2 place this field and compression ahead of the limits and
            /// timeouts, which all share Order 10.
            /// </summary>
            [WebSetting("Use Smart Backup Exclusions", "If enabled and supported by the current application, files that were present immediately after the first time the application was installed are automatically excluded from backups.", Order: 1)]
            public bool UseAutomaticExclusions = true;

            /// <summary>
            /// The unit is seconds, so the default waits one minute before stopping the application
            /// by force.
            /// </summary>
            [WebSetting("Stop-and-Go Shutdown Timeout", "The maximum amount of time to wait for the application to shut down before forcibly stopping it.", Suffix: "seconds", Order: 10)]
            public int ShutdownTimeout = 60;

            /// <summary>
            /// The unit is seconds. This delay comes after the request to stop writing and before
            /// the backup begins.
            /// </summary>
            [WebSetting("Quiesce delay", "How long to wait after asking the application to stop writing data before taking the backup. This is to allow the application to finish writing any data it has in memory.", Suffix: "seconds", Order: 10)]
            public int QuiesceDelay = 5;
		}

        [Description("Backups")]
        [SettingsGroupName("Cloud:cloud_sync")]
        public class CloudStorageSettings : SettingSectionStore
        {
            /// <summary>
            /// S3 use is off by default, so the other fields in this section start unused.
            /// </summary>
            [WebSetting("Use S3 Storage for Backups", "If enabled, AMP will be able to upload backups to any S3 compatible storage service.")]
            public bool UseS3Storage = false;

            [WebSetting("Force Path Style", "If enabled, the S3 client will use path style URLs for all requests. This is required for some S3 compatible services.", Order: 10)]
            public bool S3ForcePathStyle = false;
            /// <summary>
            /// The field keeps its UploadAllBackups default but carries no WebSetting attribute,
            /// unlike the other fields in this section.
            /// </summary>
            [Obsolete("This setting is no longer used. It has been replaced by the S3 max limits.")]
            public S3UtilisationMode S3UploadMode = S3UtilisationMode.UploadAllBackups;

            /// <summary>
            /// The default matches the local ReplacePolicy, so by default neither store deletes old
            /// backups.
            /// </summary>
            [WebSetting("S3 Backup Replacement Policy", "What action should be taken if the backup limit is reached and a new backup is started", Order: 1)]
            public BackupReplacePolicy ReplaceS3Policy = BackupReplacePolicy.DoNothing;

            [WebSetting("Disable S3 Payload Signing", "Required for some providers (Such as Cloudflare R2) - Disables the data integrity check on uploaded backups.", Order: 10)]
            public bool S3DisablePayloadSigning = false;

            /// <summary>
            /// Underscores become hyphens because S3 bucket names may not contain underscores. A
            /// null name yields an empty string.
            /// </summary>
            public string SanitisedBucketName => S3BucketName?.Replace("_", "-") ?? "";

            [WebSetting("S3 Service URL", "Endpoint for your S3 compatible service. Must be prefixed with http:// or https://", Order: 2)]
            public string S3ServiceURL = "";

            [WebSetting("S3 Authentication Region", "Optional - Some S3 compatible services require a region to be specified for authentication.", Order: 10)]
            public string S3AuthenticationRegion = "";

            /// <summary>
            /// The default "ampbackups" already meets the listed naming rules. SanitisedBucketName
            /// only swaps underscores, so "my_backups" becomes "my-backups" while other characters
            /// pass through unchanged.
            /// </summary>
            [WebSetting("S3 Bucket Name", "The name of the bucket to be used for this instances backups. Use different buckets for different instances. Naming rules: 3 to 63 characters long. Lowercase letters, numbers, periods (.), and hyphens (-). Begins and ends with a letter or number.",
                Order: 10)]
            public string S3BucketName = "ampbackups";

            /// <summary>
            /// Both keys start empty and use the Password field type. The secret key is set up the
            /// same way.
            /// </summary>
            [StoreEncrypted(false)]
            [WebSetting("S3 Access Key", "Your access key for your chosen S3 service", CustomFieldType: "Password", Order: 10)]
            public string S3AccessKey = "";

            [StoreEncrypted(false)]
            [WebSetting("S3 Secret Key", "Your secret key for your chosen S3 service", CustomFieldType: "Password", Order: 10)]
            public string S3SecretKey = "";

            /// <summary>
            /// 251904 MB is exactly 246 × 1024, about 246 GB, far above the local 20280 MB. The S3
            /// individual limit below equals the local one.
            /// </summary>
            [WebSetting("S3 Backup Space Limit (MB)", "The maximum amount of disk space to allow for all S3 stored backups", Suffix: "MB", Order: 10)]
            public int S3MaxTotalSizeMB = 251904;

            [WebSetting("S3 Individual Backup Limit (MB)", "The maximum amount of disk space (uncompressed) to allow for a single S3 backup", Suffix: "MB", Order: 10)]
            public int S3MaxIndividualSizeMB = 10140;

            /// <summary>
            /// The default of 256 backups is much higher than the local count limit of 28.
            /// </summary>
            [WebSetting("S3 Backup Count Limit", "The maximum number of S3 backups to store irrespective of size", Suffix: "backups", Order: 10)]
            public int S3MaxBackupCount = 256;

            /// <summary>
            /// The field defaults to Standard rather than the enum's first member, None.
            /// </summary>
            [WebSetting("S3 Storage Class", "Which storage classification to use for uploaded backups. Determines the cost and access limitations of the uploaded object.", Order: 10)]
            public S3StorageClasses S3StorageClass = S3StorageClasses.Standard;
        }

        /// <summary>
        /// Unlike the other two sections, this one has no Description or SettingsGroupName
        /// attribute and no field with a WebSetting attribute.
        /// </summary>
        public class StorageSettings : SettingSectionStore
        {
            /// <summary>
            /// When false, OriginDirectory is ignored and the application's base directory is used.
            /// </summary>
            public bool OverrideOriginDirectory = false;

            /// <summary>
            /// Relative path.
            /// </summary>
            public string StorePath = "./Backups/";

            /// <summary>
            /// StagingPath starts empty, like OriginDirectory below. Only StorePath has a non-empty
            /// default.
            /// </summary>
            public string StagingPath = "";


            public string OriginDirectory = "";

			/// <summary>
			/// Controls whether PostInitAsync registers the backup store as the "LocalBackups"
			/// virtual directory.
			/// </summary>
			public bool UseVDS = true;
		}

		/// <summary>
		/// Each section is created with its defaults.
		/// </summary>
		public BackupLimits Limits = new();
		public StorageSettings Storage = new();
		public CloudStorageSettings Cloud = new();
	}
}
