/*
 * Runs the verify-history handler from a sandbox container against a run directory chosen by the
 * test. Verify creates a session marked as a snapshot data volume backup with that run directory
 * and returns it once HandleAsync finishes. The tests check that the handler keeps polling until
 * the medium file and knldiag.his show closing entries, and that missing files end the single
 * operation promptly.
 */
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Session;
using Garrodex.MaxDb.Vss.Session.Logging;

namespace Backend.Tests.Plugin;

public class VerifyHistoryTests
{
    private static async Task<IVssBackupSession> Verify(string runDirectory)
    {
        var container = WriterHost.BuildContainer("DB1", true);
        var session = container.GetInstance<IVssBackupSessionManager>().CreateSession(Guid.NewGuid());
        (session.DataVolumeBackup, session.SnapshotBackup, session.RunDirectory) = (true, true, runDirectory);

        await container.GetInstance<IAsyncCommandHandler<VerifyHistoryCommand>>()
            .HandleAsync(new VerifyHistoryCommand { SessionId = session.SessionId });
        return session;
    }

    [Fact]
    public async Task WaitsUntilTheMediumAndHistoryFilesAreClosed()
    {
        var run = Directory.CreateTempSubdirectory("verify-history").FullName;
        var medium = Path.Combine(run, ".bm");
        var history = Path.Combine(run, "knldiag.his");
        // Neither file is finished at first. After 1.5 s a closing line is appended to each, and
        // the handler must pick that up on a later poll.
        File.WriteAllText(medium, "1,2,3\n4,5,6.(011,14)\n");
        File.WriteAllText(history, "a|b|c|d|e|f|g|h|i\nrunning|entry\n");
        var closing = Task.Delay(1500).ContinueWith(_ =>
        {
            File.AppendAllText(medium, "7,8,9.(011,14);\n");
            File.AppendAllText(history, " 2026-12-14|DAT_|x|y|z|0|1|2|done \n");
        });
        var started = DateTime.Now;

        var session = await Verify(run);

        await closing;
        // Shows the handler waited for the appended lines instead of accepting the initial
        // content.
        Assert.True(DateTime.Now - started > TimeSpan.FromSeconds(1.5));
        var operation = Assert.IsType<SessionLogOperationEntry>(Assert.Single(session.Log.Entries));
        Assert.Equal(("Verify History", SessionOperationResult.Completed), (operation.Message, operation.Result));
        Directory.Delete(run, true);
    }

    [Fact]
    public async Task MissingFilesOnlyWarn()
    {
        var started = DateTime.Now;

        var session = await Verify(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));

        Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(10));
        Assert.False(Assert.IsType<SessionLogOperationEntry>(Assert.Single(session.Log.Entries)).Running);
    }
}
