/*
 * Contract for obtaining database admin sessions asynchronously, plus a flag reporting
 * availability.
 */
using System.Threading;
using System.Threading.Tasks;
using Garrodex.MaxDb.Dbm.Sessions;

internal interface BackupSettings
{
    Task<IDbAdminSession> GetSessionAsync();

    Task<IDbAdminSession> GetSessionAsync(CancellationToken cancellationToken);

    bool Enabled { get; }
}
