using System.Configuration;

namespace Garrodex.MaxDb.Vss.Configuration
{
    
    /// <summary>
    /// Writer specific log settings.
    /// </summary>
    /// <seealso cref="ConfigurationElement" />
    /// <seealso cref="ILogSettings" />
    
    public class WriterLogSettings : ConfigurationElement, ILogSettings
    {
        /// <summary>
        /// Configuration property media name.
        /// </summary>
        public const string PropertyMediaName = "mediaName";

        /// <summary>
        /// Configuration property backup before snapshot.
        /// </summary>
        public const string PropertyBackupBeforeSnapshot = "backupBeforeSnapshot";

        /// <summary>
        /// Configuration property backup on VSS_EVT_BACKUP_COMPLETE.
        /// </summary>
        public const string PropertyBackupOnBackupComplete = "backupOnBackupComplete";

        /// <summary>
        /// Configuration property truncate on VSS_EVT_BACKUP_COMPLETE.
        /// </summary>
        public const string PropertyTruncateOnBackupComplete = "truncateOnBackupComplete";


        /// <summary>
        /// Configured media name for log backups. Log backups are used in case of backup_complete event.
        /// </summary>
        /// <remarks>When media name for regular backups (different from autorecovery) are in use
        /// this media name will be used to create a log backup on windows backup complete event.
        /// If the media contain more than one backup, all backups from the media will be deleted after log backup was created.
        /// If the media contains only log backups, only the oldest log backup (think it's taken by windows backup) will be deleted.</remarks>
        [ConfigurationProperty(PropertyMediaName)]
        public string MediaName
        {
            // Same attribute name as the writer's data media name, but read from the logSettings
            // element, so the two never collide.
            get => (string)this[PropertyMediaName];
            set => this[PropertyMediaName] = value;
        }

        /// <summary>
        /// If true, a log backup will be created before snapshot. Otherwise no log backup is created by the writer.
        /// </summary>
        /// <remarks> Backup of log is recommended by SAP. </remarks>
        [ConfigurationProperty(PropertyBackupBeforeSnapshot)]
        public bool BackupBeforeSnapshot
        {
            // When false the writer itself creates no log backup before the snapshot.
            get => (bool)this[PropertyBackupBeforeSnapshot];
            set => this[PropertyBackupBeforeSnapshot] = value;
        }

        /// <summary>
        /// If true, a log backup will be created when Windows messages that backup of the database is completed.
        /// </summary>
        /// <remarks>
        /// If writer is configured for auto recovery,
        /// log backup is created always at VSS_EVT_BACKUP_COMPLETE and it is ignored in this setting.
        /// If using media name for normal data backups, the configuration MediaName must point to the same
        /// media as on data backups to use log backup at windows backup complete. In this case this property
        /// is used to define if backup_complete event is treated as log backup or skipped.
        /// </remarks>
        [ConfigurationProperty(PropertyBackupOnBackupComplete)]
        public bool BackupOnBackupComplete
        {
            // Ignored when auto recovery is enabled, since a log backup is then always taken on
            // the backup complete event.
            get => (bool)this[PropertyBackupOnBackupComplete];
            set => this[PropertyBackupOnBackupComplete] = value;
        }

        /// <summary>
        /// Defines log truncation behaviour when Windows message that backup of the database is completed.
        /// </summary>
        /// <remarks>
        /// Requires property <see cref="ILogSettings.BackupOnBackupComplete"/> must be true.
        /// Database will be set into automatic log overwrite state via maxdb SQL INIT LOG.
        /// Take care, recovery will not be possible anymore from this snapshot.
        /// </remarks>
        [ConfigurationProperty(PropertyTruncateOnBackupComplete)]
        public LogTruncateMode TruncateOnBackupComplete
        {
            // Only takes effect together with BackupOnBackupComplete; a truncating mode sets
            // automatic log overwrite, after which this snapshot cannot be recovered.
            get => (LogTruncateMode)this[PropertyTruncateOnBackupComplete];
            set => this[PropertyTruncateOnBackupComplete] = value;
        }
    }
}
