using System.Security;
using System.Xml.Serialization;
using Microsoft.Extensions.Logging;

namespace Garrodex.MaxDb.Vss;

/// <summary>
///     The writer's configuration for its database.
/// </summary>
public interface IWriterConfigurationService
{
    string DatabaseName { get; }

    IWriterSettings Settings { get; }

    /// <summary>
    ///     The DBM credentials from the database's data path; null when none are stored, which disables the writer.
    /// </summary>
    Credentials? WriterCredentials { get; }
}

/// <summary>
///     Reads the layered settings files of one database, and its stored credentials.
/// </summary>
public class WriterConfigurationService : WriterConfigurationBase, IWriterConfigurationService
{
    public const string CredentialsFileName = "credentials.xml";

    public WriterConfigurationService(ILoggerFactory loggerFactory, IFileSystemService fileSystemService,
        string databaseName) : base(loggerFactory, fileSystemService)
    {
        DatabaseName = databaseName;
        var configSet = GetConfigSet(GetConfigurationWithoutConfigSet(databaseName));
        Settings = BuildSettings(GetConfiguration(databaseName, configSet));

        var credentialsPath = Path.Combine(fileSystemService.GetDataPath(databaseName), CredentialsFileName);
        if (!fileSystemService.FileExists(credentialsPath))
            return;

        using var stream = File.OpenRead(credentialsPath);
        var stored = (UnsecureCredentialsSettings)new XmlSerializer(typeof(UnsecureCredentialsSettings)).Deserialize(stream)!;
        WriterCredentials = new Credentials { Username = "", Password = new SecureString() };
        WriterCredentials.ImportUnsecureSettings(stored);
    }

    public string DatabaseName { get; }

    public WriterSettings Settings { get; }

    IWriterSettings IWriterConfigurationService.Settings => Settings;

    public Credentials? WriterCredentials { get; }
}
