/*
 * Tests how WriterConfigurationService assembles the database name, the writer settings and the
 * stored credentials from the files laid out in a TempFileSystem. Those files are the shipped
 * default settings file copied into the app folder, per-configset files beside it, a legacy XML
 * file, and JSON and credentials files in the database's data folder. Each test writes its files
 * first and only then calls Load. Each assertion then reads back what the service made of those
 * files.
 */
using Garrodex.MaxDb.Vss;
using Microsoft.Extensions.Logging.Abstractions;

namespace Backend.Tests.Configuration;

public class ConfigurationTests
{
    /// <summary>
    /// Builds a fresh service with a null logger. The name defaults to DB1, the same name the tests
    /// pass to GetDataPath, so the per-database files written there are the ones the service finds.
    /// </summary>
    private static WriterConfigurationService Load(TempFileSystem fs, string db = "DB1") =>
        new(NullLoggerFactory.Instance, fs, db);

    private static void Write(string path, string text) => File.WriteAllText(path, text);

    [Fact]
    public void DefaultFileAloneGivesTheShippedSettings()
    {
        using var fs = new TempFileSystem();
        var config = Load(fs);

        Assert.Equal("DB1", config.DatabaseName);
        Assert.Equal("BACKUP_VSS", config.Settings.MediaName);
        Assert.True(config.Settings.SessionLogSettings!.Enabled);
        Assert.Null(config.WriterCredentials);
    }

    /// <summary>
    /// The known set name Veeam selects dbm.vsswriter.Veeam.json and so gives FROM_VEEAM. The
    /// unknown name nonsense gives FROM_COMMON, the value in the common file.
    /// </summary>
    [Theory]
    [InlineData("Veeam", "FROM_VEEAM")]
    [InlineData("nonsense", "FROM_COMMON")]
    public void ConfigSetFileIsChosenByConfigsetAndUnknownNamesFallBackToCommon(string configSet, string expected)
    {
        using var fs = new TempFileSystem();
        Write(Path.Combine(fs.AppDirectory, "dbm.vsswriter.Veeam.json"),
            """{"maxdb-vss-writer":{"commands":{"MediaName":"FROM_VEEAM"}}}""");
        Write(Path.Combine(fs.AppDirectory, "dbm.vsswriter.common.json"),
            """{"maxdb-vss-writer":{"commands":{"MediaName":"FROM_COMMON","InstanceName":"I1"}}}""");
        // The per-database file only names the configset. The $$ raw string makes single braces
        // literal JSON and {{configSet}} the interpolation.
        Write(Path.Combine(fs.GetDataPath("DB1"), "dbm.vsswriter.json"), $$"""{"configset":"{{configSet}}"}""");

        Assert.Equal(expected, Load(fs).Settings.MediaName);
    }

    [Fact]
    public void LegacyFileIsMappedAndPerDatabaseJsonWins()
    {
        using var fs = new TempFileSystem();
        var data = fs.GetDataPath("DB1");
        // The legacy file sits in the data folder and holds the settings as an XML configuration
        // section.
        Write(Path.Combine(data, "dbm.cmd_old"), """
            <?xml version="1.0" encoding="utf-8"?>
            <configuration>
              <configSections>
                <sectionGroup name="was.maxdb">
                  <section name="vssWriter" type="Garrodex.MaxDb.Vss.Configuration.VssWriterSection, Garrodex.MaxDb.Vss.Configuration" />
                </sectionGroup>
              </configSections>
              <was.maxdb>
                <vssWriter mode="Standalone" mediaName="LEGACY" instanceName="OLD" copyDataVolumeBehaviour="DisableBackup">
                  <logSettings mediaName="LOG1;LOG2" backupBeforeSnapshot="true" truncateOnBackupComplete="Always" />
                  <sessionLogging enabled="false" maxFiles="7" />
                </vssWriter>
              </was.maxdb>
            </configuration>
            """);
        // The per-database JSON sets only InstanceName. NEW therefore replaces the legacy OLD,
        // while MediaName keeps the legacy LEGACY because the JSON does not set it.
        Write(Path.Combine(data, "dbm.vsswriter.json"), """{"maxdb-vss-writer":{"commands":{"InstanceName":"NEW"}}}""");

        var settings = Load(fs).Settings;

        Assert.Equal("LEGACY", settings.MediaName);
        Assert.Equal("NEW", settings.InstanceName);
        Assert.Equal(CopyBackupDataVolumeBehaviour.DisableBackup, settings.CopyBackupDataVolumeBehaviour);
        Assert.Equal("LOG1;LOG2", settings.LogSettings!.MediaName);
        Assert.True(settings.LogSettings.BackupBeforeSnapshot);
        Assert.Equal(LogTruncateMode.Always, settings.LogSettings.TruncateOnBackupComplete);
        Assert.False(settings.SessionLogSettings!.Enabled);
        Assert.Equal(7, settings.SessionLogSettings.MaxFiles);
        // The legacy sessionLogging element sets enabled and maxFiles but no cleanup time. The
        // expected 30 therefore comes from somewhere other than that element.
        Assert.Equal(30, settings.SessionLogSettings.CleanupTime);
    }

    [Fact]
    public void SettingsWithoutWriterSectionFail()
    {
        using var fs = new TempFileSystem();
        // This overwrites the copied default file with one that lacks the maxdb-vss-writer
        // section, which must make the service throw.
        Write(Path.Combine(fs.AppDirectory, "dbm.vsswriter.config.json"), """{"other":{"commands":{"MediaName":"X"}}}""");

        Assert.Throws<InvalidOperationException>(() => Load(fs));
    }

    [Fact]
    public void StoredCredentialsAreImported()
    {
        using var fs = new TempFileSystem();
        // Credentials are stored as a small XML file under the name the service exposes as
        // CredentialsFileName.
        Write(Path.Combine(fs.GetDataPath("DB1"), WriterConfigurationService.CredentialsFileName),
            "<credentials><Username>dbm</Username><Password>secret</Password></credentials>");

        var credentials = Load(fs).WriterCredentials!;

        Assert.Equal("dbm", credentials.Username);
        // The password is held as a SecureString, so it is compared through the plain-text export.
        Assert.Equal("secret", credentials.ExportedUnsecuredSettings().Password);
    }
}
