using System.Configuration;

namespace Garrodex.MaxDb.Configuration
{
    /// <summary>
    /// Reads one section, named by its group and section name, from a classic configuration.
    /// </summary>
    public class MaxDbConfigurationSectionGetter<T> where T : ConfigurationSection
    {
        private readonly string _sectionPath;

        public MaxDbConfigurationSectionGetter(string groupName, string sectionName)
        {
            _sectionPath = groupName + "/" + sectionName;
        }

        public T Section(System.Configuration.Configuration configuration)
        {
            return (T)configuration.GetSection(_sectionPath);
        }
    }
}
