using System;
using System.Configuration;
using Garrodex.MaxDb.Configuration;

namespace Garrodex.MaxDb.Vss.Configuration
{
    
    /// <summary>
    /// Configuration of vss Writer
    /// </summary>
    /// <seealso cref="ConfigurationSection" />
    /// <seealso cref="IWriterSettings" />
    
    public class VssWriterSection : ConfigurationSection, IWriterSettings
    {
        /// <summary>
        /// Configuration property mode.
        /// </summary>
        public const string PropertyMode = "mode";
        
        /// <summary>
        /// Configuration property instance name.
        /// </summary>
        public const string PropertyInstanceName = "instanceName";
        
        
        /// <summary>
        /// Configuration property jdbc driver.
        /// </summary>
        public const string PropertyUseJdbcDriver = "useJdbcDriver";

        /// <summary>
        /// Configuration property media name.
        /// </summary>
        public const string PropertyMediaName = "mediaName";
        
        /// <summary>
        /// Configuration property auto recovery.
        /// </summary>
        public const string PropertyEnableAutoRecovery = "enableAutorecovery";
        
        /// <summary>
        /// Configuration property copy data volume behaviour.
        /// </summary>
        public const string PropertyCopyBackupBehaviour = "copyDataVolumeBehaviour";

        /// <summary>
        /// Configuration property copy autorecovery behaviour.
        /// </summary>
        public const string PropertyCopyBackupAutoRecoveryBehaviour = "copyAutorecoveryBehaviour";

        /// <summary>
        /// Configuration property ignore component mode backup result.
        /// </summary>
        public const string PropertyIgnoreComponentModeBackupResult = "ignoreComponentModeBackupResult";
        
        /// <summary>
        /// Configuration property log settings.
        /// </summary>
        public const string PropertyLogSettings = "logSettings";

        /// <summary>
        /// Configuration property session log settings.
        /// </summary>
        public const string PropertySessionLogSettings = "sessionLogging";

        /// <summary>
        /// VSS writer mode.
        /// </summary>
        [ConfigurationProperty(PropertyMode)]
        public VssWriterMode Mode
        {
            // The cast relies on the configuration system converting the "mode" attribute text to
            // VssWriterMode; a value that is not a member name fails when the section is read, not
            // here.
            get => (VssWriterMode)this[PropertyMode];
            set => this[PropertyMode] = value;
        }

        /// <summary>
        /// Name of the database instance.
        /// </summary>
        [ConfigurationProperty(PropertyInstanceName)]
        public string InstanceName
        {
            // Returns the string held by the base class indexer; with no attribute and no default
            // declared on the property, the value is whatever ConfigurationElement supplies for an
            // absent string.
            get => (string)this[PropertyInstanceName];
            set => this[PropertyInstanceName] = value;
        }

        /// <summary>
        /// if true the jdbc driver will be used instead of the C-driver.
        /// </summary>
        [Obsolete("jdbc driver is no longer used and should be ignored")]
        [ConfigurationProperty(PropertyUseJdbcDriver)]
        public bool UseJdbcDriver
        {
            // Still declared as a configuration property so existing files that carry
            // "useJdbcDriver" keep parsing; removing it would make such an attribute unrecognized
            // and fail the load.
            get => (bool)this[PropertyUseJdbcDriver];
            set => this[PropertyUseJdbcDriver] = value;
        }
        
        /// <summary>
        /// Configured media name for regular data backups (e.g. log and data backups).
        /// </summary>
        [ConfigurationProperty(PropertyMediaName)]
        public string MediaName
        {
            // Media for regular data backups; the log backup media in WriterLogSettings.MediaName
            // is a separate attribute with the same name "mediaName" under the nested logSettings
            // element.
            get => (string)this[PropertyMediaName];
            set => this[PropertyMediaName] = value;
        }

        /// <summary>
        /// if true, backup and snapshot shadow copies will be automatic recovered after restore.
        /// </summary>
        [ConfigurationProperty(PropertyEnableAutoRecovery)]
        public bool EnableAutoRecovery
        {
            // No default is declared, so an absent attribute reads as the bool default supplied by
            // the configuration system, which is false.
            get => (bool)this[PropertyEnableAutoRecovery];
            set => this[PropertyEnableAutoRecovery] = value;
        }

        /// <summary>
        /// Behaviour of writer when a backup is created by a 3rd party application / full backup.
        /// </summary>
        [ConfigurationProperty(PropertyCopyBackupBehaviour)]
        public CopyBackupDataVolumeBehaviour CopyBackupDataVolumeBehaviour
        {
            // Attribute name is "copyDataVolumeBehaviour" while the property and constant say
            // CopyBackup; renaming the constant's value would break existing configuration files.
            get => (CopyBackupDataVolumeBehaviour)this[PropertyCopyBackupBehaviour];
            set => this[PropertyCopyBackupBehaviour] = value;
        }

        /// <summary>
        /// Behaviour of writer when a auto-recovery is created by a 3rd party application / full backup.
        /// </summary>
        [ConfigurationProperty(PropertyCopyBackupAutoRecoveryBehaviour)]
        public CopyBackupAutoRecoveryBehaviour CopyBackupAutoRecoveryBehaviour
        {
            // Enum conversion from the attribute text happens in the configuration system; the
            // attribute name "copyAutorecoveryBehaviour" must stay in step with the constant.
            get => (CopyBackupAutoRecoveryBehaviour)this[PropertyCopyBackupAutoRecoveryBehaviour];
            set => this[PropertyCopyBackupAutoRecoveryBehaviour] = value;
        }

        /// <summary>
        ///  Behaviour of writer when a in component mode instance started in no recovery state and
        ///  backup is completed, and connect to database for access.
        /// </summary>
        [ConfigurationProperty(PropertyIgnoreComponentModeBackupResult)]
        public AutoBoolean IgnoreComponentModeBackupResult
        {
            // AutoBoolean is a tri-state style setting, kept distinct from bool so an "auto"
            // choice can be expressed in the file.
            get => (AutoBoolean) this[PropertyIgnoreComponentModeBackupResult];
            set => this[PropertyIgnoreComponentModeBackupResult] = value;
        }

        /// <summary>
        /// Writer specific log settings.
        /// </summary>
        [ConfigurationProperty(PropertyLogSettings)]
        public WriterLogSettings LogSettings
        {
            // Nested element, so the cast is to the element type; the configuration system creates
            // it even when the element is absent from the file.
            get => (WriterLogSettings)this[PropertyLogSettings];
            set => this[PropertyLogSettings] = value;
        }

        /// <summary>
        /// Bound to the "sessionLogging" element.
        /// </summary>
        [ConfigurationProperty(PropertySessionLogSettings)]
        public SessionLogSettings SessionLogSettings
        {
            get => (SessionLogSettings)this[PropertySessionLogSettings];
            set => this[PropertySessionLogSettings] = value;
        }

        /// <summary>
        /// Explicit implementation exposes the concrete element through the interface type, so
        /// consumers of IWriterSettings cannot reach the ConfigurationElement members.
        /// </summary>
        ILogSettings IWriterSettings.LogSettings => LogSettings;

        ISessionLogSettings IWriterSettings.SessionLogSettings => SessionLogSettings;


        /// <summary>
        /// Shared getter bound to section "vssWriter" within group "was.maxdb"; changing either
        /// name stops existing files from being found.
        /// </summary>
        public static MaxDbConfigurationSectionGetter<VssWriterSection> Get =
        new MaxDbConfigurationSectionGetter<VssWriterSection>("was.maxdb", "vssWriter");
    }
}
