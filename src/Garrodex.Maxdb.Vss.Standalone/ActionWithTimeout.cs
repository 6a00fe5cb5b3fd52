using System;
using System.Threading.Tasks;

/// <summary>
/// Runs an action that must finish within a time limit; past it the run fails with a TimeoutException.
/// </summary>
internal static class ActionWithTimeout
{
    public static async Task RunAsync(TimeSpan timeout, string message, Func<Task> action)
    {
        try
        {
            await action().WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException ex)
        {
            throw new TimeoutException($"{message}: no result within {timeout}", ex);
        }
    }
}

/// <summary>
/// Carries an error as the data of a session log entry.
/// </summary>
internal sealed class ErrorBox<T>(T error)
{
    public T Error { get; } = error;
}
