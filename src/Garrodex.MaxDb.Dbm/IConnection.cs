namespace Garrodex.MaxDb.Dbm;

/// <summary>
/// A connection to the DBM server: opened by ConnectAsync, ended by Close.
/// </summary>
internal interface IConnection
{
    bool IsConnected { get; }

    Task ConnectAsync(CancellationToken cancellationToken);

    void Close();
}
