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
}

public class DataVolumesBackupOptions
{
    public bool SnapshotBackup { get; set; }
    public string? MediaName { get; set; }
}
