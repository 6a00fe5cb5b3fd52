/*
 * Mirrors one ISessionLog into a file: Initialize binds the log and fixes the path, and every
 * write re-reads the log's subtype, result and whole entry list and replaces the file. Missing or
 * disabled settings turn off both writing and CleanupSessions, which prunes the folder of that
 * path, so Initialize must come first.
 */
namespace Garrodex.MaxDb.Vss.Session.Logging;

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
///     Writes a session's log as one JSON file, &lt;data path&gt;/sessions/&lt;backup|restore&gt;/&lt;session id&gt;.json,
///     again whenever the log changes; nothing is written while a snapshot is taken.
/// </summary>
public class FileSystemSessionLogWriter(IWriterConfigurationService configurationService, IFileSystemService fileSystemService)
    : ISessionLogWriter
{
    private readonly ISessionLogSettings? _settings = configurationService.Settings.SessionLogSettings;
    private ISessionLog? _sessionLog;
    private SessionLogData _data = new();
    private string _path = "";
    private bool _snapshotRunning;

    public void Initialize(ISessionLog sessionLog, SessionLogType type, Guid sessionId)
    {
        _sessionLog = sessionLog;
        _data = new SessionLogData
        {
            DbName = configurationService.DatabaseName, SessionId = sessionId, LogType = type, StartTime = DateTime.Now
        };
        _path = Path.Combine(fileSystemService.GetDataPath(configurationService.DatabaseName), "sessions",
            type == SessionLogType.Backup ? "backup" : "restore", $"{sessionId}.json");
        Write();
    }

    /// <summary>
    /// The entry argument is not used; the whole file is rewritten from the log's current list.
    /// </summary>
    public void WriteEntry(SessionLogEntry logEntry) => Write();

    public void Close()
    {
        _data.EndTime = DateTime.Now;
        Write();
    }

    public ValueTask CleanupSessions(CancellationToken cancellationToken)
    {
        var folder = new DirectoryInfo(Path.GetDirectoryName(_path)!);
        if (_settings?.Enabled != true || !folder.Exists)
            return ValueTask.CompletedTask;

        var files = folder.GetFiles("*.json")
            .OrderByDescending(f => f.LastWriteTime).ToArray();
        // Files are sorted newest first, so index i counts the newer files: with MaxFiles 10 all
        // but the ten newest go, and with CleanupTime 30 so does any file last written over 30
        // days ago; a zero turns that limit off.
        foreach (var file in files.Where((f, i) =>
                     (_settings.MaxFiles > 0 && i >= _settings.MaxFiles) ||
                     (_settings.CleanupTime > 0 && f.LastWriteTime < DateTime.Now.AddDays(-_settings.CleanupTime))))
        {
            cancellationToken.ThrowIfCancellationRequested();
            file.Delete();
        }

        return ValueTask.CompletedTask;
    }

    public void SetReadyForSnapshot()
    {
        Write();
        // Writing before raising the flag leaves the file current while later writes are held
        // back.
        _snapshotRunning = true;
    }

    public void SetPostSnapshot()
    {
        // Cleared first so that this write goes through and catches up on the entries held back
        // during the snapshot.
        _snapshotRunning = false;
        Write();
    }

    private void Write()
    {
        if (_settings?.Enabled != true || _sessionLog == null || _snapshotRunning)
            return;

        _data.SubType = _sessionLog.SubType;
        _data.Result = _sessionLog.Result;
        _data.Entries = _sessionLog.Entries.ToList();
        // Copies the shared options rather than changing them; only a SessionLogSettings with
        // WriteIndented set gets indented output.
        var options = new JsonSerializerOptions(SessionLogData.JsonOptions)
            { WriteIndented = _settings is SessionLogSettings { WriteIndented: true } };
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(_data, options));
    }
}
