using Common.Logging;
using Newtonsoft.Json;

namespace Garrodex.MaxDb.Vss;

/// <summary>
///     One data volume of the database, as the DBM reports it and as backup metadata records it.
/// </summary>
public class DataVolumeInfo
{
    public int Number { get; set; }
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Type { get; set; } = "";
}

/// <summary>
///     One log backup medium of the database; Autolog marks an AUTOLOG medium.
/// </summary>
public class FileLogInfo
{
    public string Media { get; set; } = "";
    public bool Autolog { get; set; }
}

/// <summary>
///     The metadata a backup leaves for its restore.
/// </summary>
public class DataVolumesBackupMetaData
{
    public string DatabaseName { get; set; } = "";
    public DataVolumeInfo[] Volumes { get; set; } = [];
    public DataVolumesBackupOptions Options { get; set; } = new();
    public string? SDBOperatorsSid { get; set; }
    public string? ServiceAccountSid { get; set; }

    /// <summary>
    ///     Reads the metadata a backup left; with a root path, relative volume paths resolve against it.
    /// </summary>
    public static DataVolumesBackupMetaData FromJson(ILog log, string json, IFileSystemService fileSystemService,
        IWriterConfigurationService configurationService, string? rootPath = null)
    {
        var metaData = JsonConvert.DeserializeObject<DataVolumesBackupMetaData>(json)
                       ?? throw new FormatException("The backup metadata is empty.");
        foreach (var volume in metaData.Volumes.Where(v => rootPath != null && !Path.IsPathRooted(v.Path)))
            volume.Path = Path.Combine(rootPath!, volume.Path);

        log.Debug($"Backup metadata of database {metaData.DatabaseName} with {metaData.Volumes.Length} data volumes");
        return metaData;
    }
}

public class DataVolumesBackupOptions
{
    public bool SnapshotBackup { get; set; }
    public string? MediaName { get; set; }
}
