/*
 * Reads the VSS writer and MaxDB connector sections from one configuration object given at
 * construction, and saves that same object back.
 */
using System.Configuration;
using Garrodex.MaxDb.Configuration;

namespace Garrodex.MaxDb.Vss.Configuration
{
    public class WriterSettingsProviderByConfiguration : IWriterSettingsProvider
    {
        private readonly System.Configuration.Configuration _configuration;
        
        public WriterSettingsProviderByConfiguration(System.Configuration.Configuration configuration)
        {
            _configuration = configuration;
        }

        public IWriterSettings GetSettings()
        {
            // Looks up the "vssWriter" section of group "was.maxdb" through the getter defined on
            // VssWriterSection.
            return VssWriterSection.Get.Section(_configuration);
        }

        public DbmConnectorSection GetMaxDbSettings()
        {
            return DbmConnectorSection.Get.Section(_configuration);
        }

        public void SaveSettings()
        {
            // Modified mode writes only properties that changed since loading.
            _configuration.Save(ConfigurationSaveMode.Modified);
        }
    }
}
