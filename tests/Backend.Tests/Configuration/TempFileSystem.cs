using Garrodex.MaxDb.Vss;

namespace Backend.Tests.Configuration;

/// <summary>
/// The writer's file system under a temporary folder: the application beside the shipped default settings file,
/// and one data path per database.
/// </summary>
public sealed class TempFileSystem : IFileSystemService, IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("backend-tests").FullName;

    public TempFileSystem()
    {
        Directory.CreateDirectory(AppDirectory);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "dbm.vsswriter.config.json"),
            Path.Combine(AppDirectory, "dbm.vsswriter.config.json"));
    }

    public string AppDirectory => Path.Combine(Root, "app");

    public string GetApplicationPath(MaxBackApp app) => Path.Combine(AppDirectory, app.ToString());

    public string GetDataPath(string databaseName) =>
        Directory.CreateDirectory(Path.Combine(Root, "data", databaseName)).FullName;

    public bool FileExists(string path) => File.Exists(path);

    public void FileDelete(string path) => File.Delete(path);

    public void MoveFile(string source, string destination) => File.Move(source, destination);

    public void Dispose() => Directory.Delete(Root, true);
}
