using System;
using System.Threading.Tasks;

/// <summary>
/// Lets the session stand as a backup session's external backup controller.
/// </summary>
internal sealed partial class DatabaseBackupSession : IAsyncDisposable
{
    /// <summary>
    /// Releases the DBM utility session on its own connection, so the backup session can take it.
    /// </summary>
    private async Task ReleaseSessionAsync()
    {
        using var adminSession = await OpenSessionAsync().ConfigureAwait(false);
        await adminSession.SendCommandAsync("util_release").ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
