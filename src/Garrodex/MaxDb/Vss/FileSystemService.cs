namespace Garrodex.MaxDb.Vss;

/// <summary>
///     The files and folders the writer uses.
/// </summary>
public interface IFileSystemService
{
    string GetApplicationPath(MaxBackApp app);

    /// <summary>
    ///     The data path of one database: CommonApplicationData/garrodex/MaxBack/VSSWriter/&lt;database&gt;.
    /// </summary>
    string GetDataPath(string databaseName);

    bool FileExists(string path);

    void FileDelete(string path);

    void MoveFile(string source, string destination);
}

public class FileSystemService : IFileSystemService
{
    public string GetApplicationPath(MaxBackApp app)
    {
        return Path.Combine(AppContext.BaseDirectory, app.ToString());
    }

    public string GetDataPath(string databaseName)
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "garrodex", "MaxBack", "VSSWriter", databaseName);
    }

    public bool FileExists(string path) => File.Exists(path);

    public void FileDelete(string path) => File.Delete(path);

    /// <summary>
    ///     Moves a file, creating the destination folder when it is missing.
    /// </summary>
    public void MoveFile(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Move(source, destination);
    }
}
