/*
 * Tests the log viewer against session files written by the real writer. Each test writes sessions
 * under its own database name through SessionLogFactory with a FileSystemSessionLogWriter, so the
 * files on disk have the writer's layout. Some tests then rewrite a file's Version field or add a
 * file that is not JSON. The tests check what LogEntryReaderService, SessionReaderService and
 * SessionPathHelper report, and Dispose removes the database's data folder afterwards.
 */
using Common.Logging.Simple;
using Garrodex.Maxdb.Vss.LogViewer.Model;
using Garrodex.Maxdb.Vss.LogViewer.Services;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Session;
using Garrodex.MaxDb.Vss.Session.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;

namespace Backend.Tests.Viewer;

/// <summary>
/// The viewer reads what the writer's FileSystemSessionLogWriter writes, in the real data path of a database made
/// for each test (the viewer's SessionPathHelper knows no other place).
/// </summary>
public sealed class ViewerTests : IDisposable
{
    private static readonly NoOpLogger Log = new();
    /// <summary>
    /// Eight hex characters of a new Guid give each test instance its own database name, so data
    /// folders and session lists of different tests never mix.
    /// </summary>
    private readonly string _db = "ViewerTest" + Guid.NewGuid().ToString("N")[..8];
    private readonly FileSystemService _fs = new();

    public void Dispose()
    {
        // The folder exists only if the test wrote into it; the delete is recursive, so the
        // session subfolders go with it.
        if (Directory.Exists(_fs.GetDataPath(_db))) Directory.Delete(_fs.GetDataPath(_db), true);
    }

    private ISessionLog NewSession(SessionLogType type, Guid id)
    {
        // The configuration is bound to _db, so the writer puts its files under this test's data
        // path.
        var config = new WriterConfigurationService(NullLoggerFactory.Instance, _fs, _db);
        return new SessionLogFactory([new FileSystemSessionLogWriter(config, _fs)]).CreateSessionLog(type, id);
    }

    /// <summary>
    /// Changes only the top-level "Version" property, so one writer can produce files that read as
    /// an older format.
    /// </summary>
    private void SetVersion(SessionKey key, string version)
    {
        var file = JObject.Parse(File.ReadAllText(key.GetSessionPath()));
        file["Version"] = version;
        File.WriteAllText(key.GetSessionPath(), file.ToString());
    }

    /// <summary>
    /// Under "2.0" each operation's result follows its worst entry: outer takes inner's warning,
    /// failing takes its error, and the unclosed one is Aborted. Under "1.0" every result reads as
    /// Null.
    /// </summary>
    [Theory]
    [InlineData("2.0", new[] { SessionOperationResult.CompletedWithWarnings, SessionOperationResult.CompletedWithWarnings, SessionOperationResult.Failed, SessionOperationResult.Aborted })]
    [InlineData("1.0", new[] { SessionOperationResult.Null, SessionOperationResult.Null, SessionOperationResult.Null, SessionOperationResult.Null })]
    public void WrittenSessionReadsAsTreeOfEntries(string version, SessionOperationResult[] operationResults)
    {
        var key = new SessionKey(_db, SessionLogType.Backup, Guid.NewGuid());
        var log = NewSession(key.SessionLogType, key.SessionId);
        // Builds outer (level 1) holding info and inner (level 2), with careful at level 3, then
        // failing holding broken, then left open with no entries.
        using (var outer = log.EnterOperation(Log, "outer"))
        {
            outer.AddInformation("info");
            using (log.EnterOperation(Log, "inner"))
                log.CurrentOperation!.AddWarning("careful");
        }
        using (log.EnterOperation(Log, "failing"))
            log.CurrentOperation!.AddError("broken");
        // Never disposed, so only Close can end this operation.
        log.EnterOperation(Log, "left open");
        log.Close();
        // Comes after Close, because Close writes the file that this edits.
        SetVersion(key, version);

        var entries = new LogEntryReaderService().GetLogEntries(key);

        Assert.Equal(["outer", "info", "inner", "careful", "failing", "broken", "left open"], entries.Select(x => x.Message));
        Assert.Equal([1, 2, 2, 3, 1, 2, 1], entries.Select(x => x.Level));
        Assert.Equal([false, true, true, true, false, true, false], entries.Select(x => x.HasParent));
        // Only outer, inner and failing hold entries; "left open" holds none.
        Assert.Equal([true, false, true, false, true, false, false], entries.Select(x => x.HasChild));
        Assert.Equal([SessionEventLogEntryType.Information, SessionEventLogEntryType.Warning, SessionEventLogEntryType.Error],
            entries.Where(x => !x.IsOperation).Select(x => x.EntryType));
        var operations = entries.Where(x => x.IsOperation).ToArray();
        Assert.Equal(operationResults, operations.Select(x => x.OperationResult));
        // The operation left open ends with the session: it runs no longer.
        Assert.All(operations, o => Assert.False(o.Running));
    }

    [Fact]
    public void MissingSessionFileGivesNoEntries()
    {
        Assert.Empty(new LogEntryReaderService().GetLogEntries(new SessionKey(_db, SessionLogType.Restore, Guid.NewGuid())));
    }

    [Fact]
    public void SessionsListBackupsThenRestoresNewestFirstAndDropBadFiles()
    {
        // Writes one session with a single "step" operation; with close false the session never
        // ends.
        SessionKey Run(SessionLogType type, bool warn, bool close)
        {
            var key = new SessionKey(_db, type, Guid.NewGuid());
            var log = NewSession(type, key.SessionId);
            using (var operation = log.EnterOperation(Log, "step"))
                if (warn) operation.AddWarning("careful");
            if (close) log.Close();
            return key;
        }

        var restore = Run(SessionLogType.Restore, false, false);
        var older = Run(SessionLogType.Backup, true, true);
        var newer = Run(SessionLogType.Backup, true, true);
        // Marked 1.0 so its warning is not kept and it reads as Completed.
        SetVersion(older, "1.0");
        // A backup file that is not JSON must be left out of the list without breaking it.
        File.WriteAllText(new SessionKey(_db, SessionLogType.Backup, Guid.NewGuid()).GetSessionPath(), "{ not json");

        var sessions = new SessionReaderService().GetSessions(_db);

        // Backups come before restores even though the restore was written first, and within
        // backups the newer comes first.
        Assert.Equal([newer.SessionId, older.SessionId, restore.SessionId], sessions.Select(s => s.SessionId));
        // Before 2.0 a file's result is not kept: an ended session counts as completed.
        Assert.Equal([SessionResult.CompletedWithWarnings, SessionResult.Completed, SessionResult.Incomplete],
            sessions.Select(s => s.Result));
        // sessions[2] is the restore that was never closed, so it has no end time.
        Assert.Equal(DateTime.MinValue, sessions[2].EndTime);
    }

    [Fact]
    public void DatabasesAreTheDataFoldersWithAServiceCertificate()
    {
        var other = _db + "x";
        Directory.CreateDirectory(_fs.GetDataPath(other));
        Directory.CreateDirectory(_fs.GetDataPath(_db));
        // An empty service.crt is enough to make _db count as a database; other has none.
        File.WriteAllText(Path.Combine(_fs.GetDataPath(_db), "service.crt"), "");
        try
        {
            var databases = new SessionReaderService().GetDatabases();

            Assert.Contains(_db, databases);
            Assert.DoesNotContain(other, databases);
        }
        finally
        {
            // other is removed here because Dispose only deletes _db's folder.
            Directory.Delete(_fs.GetDataPath(other));
        }
    }

    [Fact]
    public void SessionPathAndKeyMapBothWays()
    {
        var key = new SessionKey(_db, SessionLogType.Restore, Guid.NewGuid());
        var path = Path.Combine(_fs.GetDataPath(_db), "sessions", "restore", key.SessionId + ".json");

        // GetSessionPath gives the lowered form, so the expected path is lowered too.
        Assert.Equal(path.ToLowerPath(), key.GetSessionPath());
        Assert.Equal(key, SessionPathHelper.GetSessionKey(path));
    }

    /// <summary>
    /// Covers an unknown type folder ("full"), a file name that is not a Guid, and an extra folder
    /// level.
    /// </summary>
    [Theory]
    [InlineData("sessions/full/3f2504e0-4f89-11d3-9a0c-0305e82c3301.json")]
    [InlineData("sessions/backup/not-a-guid.json")]
    [InlineData("sessions/backup/old/3f2504e0-4f89-11d3-9a0c-0305e82c3301.json")]
    public void PathsOutsideTheSessionLayoutGiveNoKey(string relative)
    {
        var path = Path.Combine(_fs.GetDataPath(_db), Path.Combine(relative.Split('/')));

        Assert.Null(SessionPathHelper.GetSessionKey(path));
    }
}
