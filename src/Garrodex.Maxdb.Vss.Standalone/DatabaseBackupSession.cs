/*
 * Runs a database backup as a fixed sequence of administrative commands sent over sessions from
 * the settings. One long-lived session, kept in a field, is opened by StartBackupAsync and carried
 * across calls. BeginSnapshotAsync, EndBackupAsync, DropDatabaseAsync and ReleaseSnapshotAsync
 * each send a command on it and then dispose and clear it, so after one of them the others find no
 * session. Status checks open their own short-lived sessions instead. Dispose ends a backup that
 * is still held open and ignores any failure.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Garrodex.MaxDb.Dbm.Exceptions;
using Garrodex.MaxDb.Dbm.Sessions;
using Garrodex.Maxdb.Vss.Standalone.Handlers.Backup.Snapshots;

[SuppressMessage("Design", "CA1063:Implement IDisposable Correctly",
    Justification = "using statement is used for all instances of this session")]
internal sealed partial class DatabaseBackupSession : IDisposable
{
    private readonly BackupSettings settings;
    private readonly string mediaName;
    /// <summary>
    /// Set by StartBackupAsync and cleared by whichever call closes it. Null means no backup
    /// session is held.
    /// </summary>
    private IDbAdminSession session;

    public DatabaseBackupSession(BackupSettings settings, string mediaName)
    {
        // Whitespace names are rejected because the name is joined into command text.
        if (string.IsNullOrWhiteSpace(mediaName))
        {
            throw new ArgumentException(ResourceStrings.dp(-953492059) + mediaName + ResourceStrings.dp(-953496244), ResourceStrings.dp(-953492017));
        }

        this.settings = settings ?? throw new ArgumentNullException(ResourceStrings.dp(-953492028));
        this.mediaName = mediaName;
    }

    private Task<IDbAdminSession> OpenSessionAsync() => settings.GetSessionAsync();


    /// <summary>
    /// Returns the held session only if it is set and still connected. The two exceptions separate
    /// a session that was never opened or was already closed from one whose connection dropped.
    /// </summary>
    private async Task<IDbAdminSession> GetConnectedSessionAsync()
    {
        if (session is null)
        {
            throw new InvalidBackupStateException(ResourceStrings.dp(-953492820));
        }

        if(!await session.IsConnectedAsync()
            .ConfigureAwait(false))
        {
            throw new InvalidBackupStateException(ResourceStrings.dp(-953492799));
        }

        return session;
    }

    public async Task<bool> IsBackupActiveAsync()
    {
        using var adminSession = await OpenSessionAsync()
            .ConfigureAwait(false);
        // Uses a fresh session, so it works whether or not a backup session is held. The result is
        // true when the status reply contains the marker.
        return (await adminSession.SendCommandAsync(ResourceStrings.dp(-953498544))
            .ConfigureAwait(false)).Contains(ResourceStrings.dp(-953493321));
    }

    private async Task VerifyDbStateAsync()
    {
        using var adminSession = await OpenSessionAsync()
            .ConfigureAwait(false);
        var result = await adminSession.SendCommandAsync(ResourceStrings.dp(-953498544))
            .ConfigureAwait(false);

        // Two fragments and the newlines at either end are stripped, so the exception message
        // carries a compact copy of the reply.
        result = result.Replace(ResourceStrings.dp(-953493329), string.Empty).Replace(ResourceStrings.dp(-953493317), string.Empty)
            .Trim(new[] {'\n'});

        // The state must contain the same marker IsBackupActiveAsync looks for and must lack a
        // second marker, which CompleteBackupAsync also tests.
        if (!result.Contains(ResourceStrings.dp(-953493321)) || result.Contains(ResourceStrings.dp(-953493310)))
        {
            throw new InvalidDbStateException(ResourceStrings.dp(-953493282) + result);
        }
    }

    public async Task StartBackupAsync()
    {
        // A second start would overwrite, and so lose, the session that is already held.
        if (session != null)
        {
            throw new InvalidBackupStateException(ResourceStrings.dp(-953492741));
        }

        await VerifyDbStateAsync()
            .ConfigureAwait(false);
        await ReleaseSessionAsync()
            .ConfigureAwait(false);

        // Opened only after the state check and the release. Its first command is followed by one
        // built around the media name.
        session =
            await settings.GetSessionAsync().ConfigureAwait(false);
        await session.SendCommandAsync(ResourceStrings.dp(-953498448))
            .ConfigureAwait(false);

        await session.SendCommandAsync(string.Concat(ResourceStrings.dp(-953498000), mediaName, ResourceStrings.dp(-953492218)))
            .ConfigureAwait(false);
    }

    public async Task BeginSnapshotAsync(string snapshotName)
    {
        if (session is null)
        {
            throw new InvalidBackupStateException(ResourceStrings.dp(-953492898));
        }

        var adminSession = await GetConnectedSessionAsync()
            .ConfigureAwait(false);
        await adminSession.SendCommandAsync(ResourceStrings.dp(-953492500) + mediaName + ResourceStrings.dp(-953492858) + snapshotName)
            .ConfigureAwait(false);

        // A snapshot closes the session, so a later EndBackupAsync throws for lack of a session.
        session.Dispose();
        session = null;
    }

    public async Task EndBackupAsync()
    {
        if (session is null)
        {
            throw new InvalidBackupStateException(ResourceStrings.dp(-953493421));
        }

        var adminSession = await GetConnectedSessionAsync()
            .ConfigureAwait(false);
        await adminSession.SendCommandAsync(ResourceStrings.dp(-953493349))
            .ConfigureAwait(false);

        session.Dispose();
        session = null;
    }

    public async Task DropDatabaseAsync()
    {
        try
        {
            // A DbmException with one specific error id is swallowed, so that case counts as done.
            // The finally block clears the session on every outcome, including a failed connection
            // check.
            var adminSession = await GetConnectedSessionAsync()
                .ConfigureAwait(false);
            await adminSession.SendCommandAsync(string.Concat(ResourceStrings.dp(-953492500), mediaName, ResourceStrings.dp(-953492490)))
                .ConfigureAwait(false);
        }
        catch (DbmException ex) when (ex.ErrorId == ResourceStrings.dp(-953492988))
        {
        }
        finally
        {
            session?.Dispose();
            session = null;
        }
    }

    public async Task ReleaseSnapshotAsync(int snapshotId)
    {
        var adminSession = await GetConnectedSessionAsync()
            .ConfigureAwait(false);
        // The snapshot id is formatted into the command together with the media name.
        await adminSession.SendCommandAsync(string.Format(ResourceStrings.dp(-953492951), mediaName, snapshotId))
            .ConfigureAwait(false);

        session.Dispose();
        session = null;
    }

    public void Dispose()
    {
        if (session != null)
        {
            try
            {
                // Blocks synchronously and swallows every exception so that Dispose never throws.
                // On success EndBackupAsync has already cleared the session, and the lines after
                // this cover the failure case.
                EndBackupAsync().GetAwaiter().GetResult();
            }
            catch
            {
            }
        }

        session?.Dispose();
        session = null;
    }

    public async Task CompleteBackupAsync()
    {
        // If the status reply lacks the second marker, one command is sent first.
        using (var adminSession = await OpenSessionAsync().ConfigureAwait(false))
        {
            if (!(await adminSession.SendCommandAsync(ResourceStrings.dp(-953498544))
                .ConfigureAwait(false)).Contains(ResourceStrings.dp(-953493310)))
            {
                await adminSession.SendCommandAsync(ResourceStrings.dp(-953498457))
                    .ConfigureAwait(false);
            }
        }

        await ReleaseSessionAsync()
            .ConfigureAwait(false);

        // After the release, a new session sends two commands, one of them built around the media
        // name.
        using (var adminSession = await OpenSessionAsync().ConfigureAwait(false))
        {
            await adminSession.SendCommandAsync(ResourceStrings.dp(-953498448))
                .ConfigureAwait(false);
            await adminSession.SendCommandAsync(string.Concat(ResourceStrings.dp(-953492207), mediaName, ResourceStrings.dp(-953492165)))
                .ConfigureAwait(false);
        }

        using (var adminSession = await OpenSessionAsync().ConfigureAwait(false))
        {
            // A final status check on yet another session throws if a further marker is present.
            if ((await adminSession.SendCommandAsync(ResourceStrings.dp(-953498544))
                .ConfigureAwait(false)).Contains(ResourceStrings.dp(-953498527)))
            {
                throw new Exception(ResourceStrings.dp(-953492131));
            }
        }
    }
}
