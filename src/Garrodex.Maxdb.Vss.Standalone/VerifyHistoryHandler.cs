/*
 * For a session found by id that is both a data volume backup and a snapshot backup, this waits
 * until two files in the session's run directory show a final record. It checks the backup medium
 * file first, then the history file. Each file is polled once a second, with a two-minute limit
 * per wait, and a further one-second pause follows. Other sessions return at once, and a missing
 * file only logs a warning and skips its wait.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Common.Logging;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Session;

internal sealed class VerifyHistoryHandler : IAsyncCommandHandler<VerifyHistoryCommand>
{
    private readonly IVssBackupSessionManager _backupSessionManager;
    private readonly ILog _log;

    public VerifyHistoryHandler(ILogManager logManager, IVssBackupSessionManager backupSessionManager)
    {
        _backupSessionManager = backupSessionManager;
        _log = logManager.GetLogger<VerifyHistoryHandler>();
    }

    public async Task HandleAsync(VerifyHistoryCommand command)
    {
        var backupSession =
            _backupSessionManager.GetSession(command.SessionId);
        // An unknown session id ends the command without logging anything.
        if (backupSession == null)
            return;

        if (!backupSession.DataVolumeBackup)
            return;

        if (!backupSession.SnapshotBackup)
            return;
                
        using (var operation = backupSession.Log.EnterOperation(_log,"Verify History"))
        {
            // The two waits run one after the other, so the history check starts only once the
            // medium wait has finished.
            await WaitForBackupMedium(backupSession.RunDirectory).ConfigureAwait(false);
            await WaitForHistoryFileTrunc(backupSession.RunDirectory).ConfigureAwait(false);

            await Task.Delay(1000).ConfigureAwait(false); // wait for file to release
        }
    }

    private async Task WaitForHistoryFileTrunc(string runDirectory)
    {
        var historyFile = new FileInfo(Path.Combine(runDirectory, "knldiag.his"));
        if (!historyFile.Exists)
        {
            _log.Warn($"Unable to find history file {historyFile}");
            return;
        }


        await ActionWithTimeout.RunAsync(TimeSpan.FromMinutes(2), "waiting for history file to be closed", async ()=>
        {
            while (true)
            {
                // Each pass rereads the whole file and looks only at its trimmed last line; an
                // empty file just waits another second.
                var lines = File.ReadAllLines(historyFile.FullName);
                if (lines.Length > 0)
                {
                    var lastEntry = lines.Last().Trim();
                    _log.Trace($"Last history entry: {lastEntry}");

                    // The wait ends only when the last line splits into exactly nine fields, that
                    // is, eight '|' separators; any other count keeps polling.
                    if (lastEntry.Split('|').Length == 9) // this is a result of dbm Util_TruncOpen('his'), no entry found end of backup
                    {
                        _log.Debug("History file is closed");
                        break;
                    }
                }

                await Task.Delay(1000).ConfigureAwait(false);
            }
        }).ConfigureAwait(false);
    }

    private async Task WaitForBackupMedium(string runDirectory)
    {
        var backupMedium = new FileInfo(Path.Combine(runDirectory, ".bm"));
        if (!backupMedium.Exists)
        {
            _log.Warn($"Unable to find backup medium file {backupMedium}");
            return;
        }

        await ActionWithTimeout.RunAsync(TimeSpan.FromMinutes(2), "waiting for backup medium file to be closed", async () =>
        { 
            while (true)
            {
                var lines = File.ReadAllLines(backupMedium.FullName);
                if (lines.Length > 0)
                {
                    // Trimming first means trailing whitespace does not stop the suffix match
                    // below.
                    var lastLine = lines.Last().Trim();
                    _log.Trace($"Last line in backup medium: {lastLine}");

                    if (lastLine.EndsWith(".(011,14);")) // ubRT_VOLUME has at the beginning this 11, 14
                    {
                        _log.Debug("Backup medium file is closed");
                        break;
                    }
                }
                await Task.Delay(1000).ConfigureAwait(false);

            }
        }).ConfigureAwait(false);
    }
}
