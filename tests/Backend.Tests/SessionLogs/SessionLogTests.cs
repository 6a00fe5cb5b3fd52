/*
 * Tests the file-backed session log. SessionLogFactory with one FileSystemSessionLogWriter writes
 * each session to sessions/<type>/<id>.json under the DB1 data path of a TempFileSystem. Factory
 * can first write the sessionLog section of dbm.vsswriter.json; WriterConfigurationService then
 * reads it to switch logging on or off, cap the file count and drop old files. The assertions
 * trace how entries nest and how warnings and errors roll up into operation and session results.
 */
using System.Text.Json;
using Backend.Tests.Configuration;
using Common.Logging.Simple;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Session;
using Garrodex.MaxDb.Vss.Session.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Backend.Tests.SessionLogs;

public class SessionLogTests
{
    private static readonly NoOpLogger Log = new();

    private static ISessionLogFactory Factory(TempFileSystem fs, string sessionLogJson = "")
    {
        // An empty argument writes no settings file, so the defaults apply.
        if (sessionLogJson != "")
            File.WriteAllText(Path.Combine(fs.GetDataPath("DB1"), "dbm.vsswriter.json"),
                """{"maxdb-vss-writer":{"commands":{"sessionLog":""" + sessionLogJson + "}}}");
        var config = new WriterConfigurationService(NullLoggerFactory.Instance, fs, "DB1");
        // Enumerable.Range yields exactly one writer for the factory's writer sequence.
        return new SessionLogFactory(Enumerable.Range(0, 1).Select(_ => new FileSystemSessionLogWriter(config, fs)));
    }

    private static string SessionFile(TempFileSystem fs, string type, Guid id) =>
        Path.Combine(fs.GetDataPath("DB1"), "sessions", type, id + ".json");

    [Fact]
    public void SessionWritesNestedOperationsEventsAndResultsToItsFile()
    {
        using var fs = new TempFileSystem();
        var id = Guid.NewGuid();
        var log = Factory(fs).CreateSessionLog(SessionLogType.Backup, id);
        using (var outer = log.EnterOperation(Log, "outer"))
        {
            outer.AddInformation("info");
            using (log.EnterOperation(Log, "inner"))
                log.CurrentOperation!.AddWarning("careful");
        }
        using (log.EnterOperation(Log, "failing"))
            log.CurrentOperation!.AddError("broken");
        // Left undisposed, so the file shows an operation still running with no finish time.
        log.EnterOperation(Log, "left open");
        Assert.Equal(SessionResult.Failed, log.Result);
        log.Close();

        var data = JsonSerializer.Deserialize<SessionLogData>(File.ReadAllText(SessionFile(fs, "backup", id)), SessionLogData.JsonOptions)!;
        var entries = data.Entries.OrderBy(x => x.Sequence).ToArray();
        Assert.Equal(["outer", "info", "inner", "careful", "failing", "broken", "left open"], entries.Select(x => x.Message));
        // Top-level operations sit at level 1, and each event or nested operation sits one level
        // below its parent. ParentId points at the enclosing operation's Id and is null at the
        // top: careful (3) sits under inner (2), which sits under outer (1).
        Assert.Equal([1, 2, 2, 3, 1, 2, 1], entries.Select(x => x.Level));
        Assert.Equal([null, entries[0].Id, entries[0].Id, entries[2].Id, null, entries[4].Id, null], entries.Select(x => x.ParentId));
        Assert.Equal(SessionEventLogEntryType.Warning, Assert.IsType<SessionEventLogEntry>(entries[3]).Type);
        var operations = entries.OfType<SessionLogOperationEntry>().ToArray();
        // The warning added inside inner also marks outer as CompletedWithWarnings, so warnings
        // carry up to enclosing operations.
        Assert.Equal([SessionOperationResult.CompletedWithWarnings, SessionOperationResult.CompletedWithWarnings, SessionOperationResult.Failed],
            operations.Take(3).Select(o => o.Result));
        Assert.True(operations[3].Running);
        Assert.Equal(DateTime.MinValue, operations[3].Finisched);
        Assert.Equal((SessionResult.Failed, "DB1", SessionLogType.Backup), (data.Result, data.DbName, data.LogType));
        Assert.NotEqual(DateTime.MinValue, data.EndTime);
    }

    [Theory]
    [InlineData(false, false, SessionResult.Completed)]
    [InlineData(true, false, SessionResult.CompletedWithWarnings)]
    public void ClosedSessionResultFollowsWhatWasLogged(bool warn, bool error, SessionResult expected)
    {
        using var fs = new TempFileSystem();
        var log = Factory(fs).CreateSessionLog(SessionLogType.Restore, Guid.NewGuid());
        using (var operation = log.EnterOperation(Log, "step"))
            operation.SetStatus(warn, error);

        log.Close();

        Assert.Equal(expected, log.Result);
    }

    [Fact]
    public void CleanupKeepsMaxFilesAndDropsFilesOlderThanCleanupTime()
    {
        using var fs = new TempFileSystem();
        var factory = Factory(fs, """{"Enabled":true,"MaxFiles":3,"CleanupTime":10}""");
        var folder = Directory.CreateDirectory(Path.Combine(fs.GetDataPath("DB1"), "sessions", "backup")).FullName;
        string Old(int days, string name)
        {
            var path = Path.Combine(folder, name + ".json");
            File.WriteAllText(path, "{}");
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-days));
            return path;
        }
        var kept = Old(1, "a");
        Old(2, "b");
        var overCount = Old(3, "c");
        var tooOld = Old(20, "d");
        var id = Guid.NewGuid();
        // Four old files already exist, so closing the new log leaves five before cleanup.
        var log = factory.CreateSessionLog(SessionLogType.Backup, id);

        log.Close();

        Assert.True(File.Exists(SessionFile(fs, "backup", id)) && File.Exists(kept));
        // Three files remain: the new log plus a and b. c, the oldest within the limit, goes by
        // count, and d, at 20 days, goes by age.
        Assert.Equal(3, Directory.GetFiles(folder).Length);
        Assert.False(File.Exists(tooOld) || File.Exists(overCount));
    }

    [Fact]
    public void DisabledSessionLogWritesNoFile()
    {
        using var fs = new TempFileSystem();
        var id = Guid.NewGuid();
        // Operations can still be entered and closed while disabled, but nothing reaches disk.
        var log = Factory(fs, """{"Enabled":false}""").CreateSessionLog(SessionLogType.Backup, id);
        log.EnterOperation(Log, "step").Dispose();
        log.Close();

        Assert.False(File.Exists(SessionFile(fs, "backup", id)));
    }
}
