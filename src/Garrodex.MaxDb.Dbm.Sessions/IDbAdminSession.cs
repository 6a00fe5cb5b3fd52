using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garrodex.MaxDb.Dbm.Sessions
{
    /// <summary>
    /// A logged-on DBM session: commands return the reply text; an error reply throws a
    /// DbmException.
    /// </summary>
    public interface IDbAdminSession : IDisposable
    {
        Task<string> SendCommandAsync(string command);
        Task<string> SendCommandAsync(string command, CancellationToken cancellationToken);
        Task CloseAsync();
        /// <summary>
        /// Cancels the commands running on this session.
        /// </summary>
        Task CancelAsync();
        Task<bool> IsConnectedAsync();
        Task<bool> IsConnectedAsync(CancellationToken cancellationToken);
        /// <summary>
        /// Connects and logs on.
        /// </summary>
        Task OpenAsync();
        IDbAdminClient Client { get; }
    }
}
