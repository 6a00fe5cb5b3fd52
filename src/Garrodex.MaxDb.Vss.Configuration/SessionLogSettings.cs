using System.Configuration;

namespace Garrodex.MaxDb.Vss.Configuration
{
    /// <summary>
    /// Writer session log settings.
    /// </summary>
    /// <seealso cref="ConfigurationElement" />
    /// <seealso cref="ISessionLogSettings" />
    
    public class SessionLogSettings : ConfigurationElement, ISessionLogSettings
    {
        /// <summary>
        /// Configuration property enabled.
        /// </summary>
        public const string PropertyEnabled = "enabled";
        
        /// <summary>
        /// Configuration property max files.
        /// </summary>
        public const string PropertyMaxFiles = "maxFiles";
        
        /// <summary>
        /// Configuration property cleanup time.
        /// </summary>
        public const string PropertyCleanupTime = "cleanupTime";


        
        /// <summary>
        /// if true session debug information will be loaded from registry
        /// </summary>
        [ConfigurationProperty(PropertyEnabled)]
        public bool Enabled
        {
            // When true, session debug information is loaded from the registry.
            get => (bool)this[PropertyEnabled];
            set => this[PropertyEnabled] = value;
        }

        /// <summary>
        /// Maximum number of files in log directory.
        /// </summary>
        [ConfigurationProperty(PropertyMaxFiles)]
        public int MaxFiles
        {
            // Upper bound on files kept in the log directory; no range is enforced here, so zero
            // or negative values pass through unchanged.
            get => (int)this[PropertyMaxFiles];
            set => this[PropertyMaxFiles] = value;
        }

        /// <summary>
        /// Number of days, file will be kept.
        /// </summary>
        [ConfigurationProperty(PropertyCleanupTime)]
        public int CleanupTime
        {
            // Retention in days, for example 7 keeps files a week; not range checked here.
            get => (int) this[PropertyCleanupTime];
            set => this[PropertyCleanupTime] = value;
        }
    }
}
