using System;
using System.Net;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Garrodex.MaxDb.Dbm.Sessions;

/// <summary>
/// A DBM session over a client: OpenAsync connects and logs on with USER_LOGON user,password.
/// </summary>
public class DbAdminSession : IDbAdminSession
{
    private readonly string _username;
    private readonly SecureString _password;
    private CancellationTokenSource _cancellation = new();

    public DbAdminSession(IDbAdminClient client, string username, SecureString password)
    {
        Client = client;
        _username = username;
        _password = password;
    }

    public IDbAdminClient Client { get; }

    public async Task OpenAsync()
    {
        var token = _cancellation.Token;
        try
        {
            await Client.ConnectAsync(token).ConfigureAwait(false);
            var password = new NetworkCredential(string.Empty, _password).Password;
            await Client.ExecuteAsync(new DbmCommand($"USER_LOGON {_username},{password}"), token)
                .ConfigureAwait(false);
        }
        catch
        {
            Client.Close();
            throw;
        }
    }

    public Task<string> SendCommandAsync(string command) => SendCommandAsync(command, CancellationToken.None);

    /// <summary>
    /// A session whose connection was lost or cancelled opens again first.
    /// </summary>
    public async Task<string> SendCommandAsync(string command, CancellationToken cancellationToken)
    {
        if (!Client.IsConnected)
            await OpenAsync().ConfigureAwait(false);

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cancellation.Token);
        var dbmCommand = new DbmCommand(command);
        await Client.ExecuteAsync(dbmCommand, linked.Token).ConfigureAwait(false);
        return dbmCommand.Result;
    }

    public Task CancelAsync()
    {
        var cancellation = Interlocked.Exchange(ref _cancellation, new CancellationTokenSource());
        cancellation.Cancel();
        cancellation.Dispose();
        return Task.CompletedTask;
    }

    public Task CloseAsync()
    {
        Client.Close();
        return Task.CompletedTask;
    }

    public Task<bool> IsConnectedAsync() => IsConnectedAsync(CancellationToken.None);

    public Task<bool> IsConnectedAsync(CancellationToken cancellationToken) => Task.FromResult(Client.IsConnected);

    public void Dispose()
    {
        Client.Dispose();
        _cancellation.Dispose();
        GC.SuppressFinalize(this);
    }
}
