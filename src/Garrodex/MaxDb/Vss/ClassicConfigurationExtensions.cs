using System.Configuration;
using Garrodex.MaxDb.Vss.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Garrodex.MaxDb.Vss;

public static class ClassicConfigurationExtensions
{
    /// <summary>
    ///     Adds the legacy per-database file, a classic .NET configuration, when it exists: the values set in its
    ///     VssWriterSection go onto the keys the JSON files use.
    /// </summary>
    public static IConfigurationBuilder AddClassicConfig(this IConfigurationBuilder builder,
        ILoggerFactory loggerFactory, string path)
    {
        if (!File.Exists(path))
            return builder;

        var configuration = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(
            new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
        var values = new Dictionary<string, string?>();
        AddValues(VssWriterSection.Get.Section(configuration), "maxdb-vss-writer:commands", values);
        loggerFactory.CreateLogger(typeof(ClassicConfigurationExtensions))
            .LogInformation("Legacy settings {Path} give {Count} values", path, values.Count);
        return builder.AddInMemoryCollection(values);
    }

    private static void AddValues(ConfigurationElement element, string prefix, Dictionary<string, string?> values)
    {
        foreach (PropertyInformation property in element.ElementInformation.Properties)
        {
            // WriterConfigurationBase.BuildSettings reads the session log settings from "sessionLog".
            var key = prefix + ":" + (property.Name == VssWriterSection.PropertySessionLogSettings ? "sessionLog" : property.Name);
            if (property.Value is ConfigurationElement child)
                AddValues(child, key, values);
            else if (property.ValueOrigin == PropertyValueOrigin.SetHere)
                values[key] = property.Value?.ToString();
        }
    }
}
