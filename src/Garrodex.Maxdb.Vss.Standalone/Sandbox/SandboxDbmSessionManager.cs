/*
 * A database admin session that answers commands from a fixed table of canned replies, and a
 * session source that hands these sessions out. Replies point at files resolved against the
 * current working directory. Progress commands only wait before replying. Any unlisted command
 * returns an empty string.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Garrodex.MaxDb.Dbm;
using Garrodex.MaxDb.Dbm.Sessions;

namespace Garrodex.Maxdb.Vss.Standalone.Sandbox
{
    public class SandboxDbAdminSession : IDbAdminSession
    {
        /// <summary>
        /// There is nothing to release, so disposing is a no-op.
        /// </summary>
        public void Dispose()
        {
            
        }

        public Task<string> SendCommandAsync(string command)
        {
            return SendCommandAsync(command, CancellationToken.None);
        }

        public async Task<string> SendCommandAsync(string command, CancellationToken cancellationToken)
        {
            // Both relative paths resolve against the process's current working directory, so they
            // change if that directory changes.
            var sandboxTempDir = new DirectoryInfo("TEMP");
            var sandboxOutput = Path.Combine(sandboxTempDir.FullName, "sandbox_load.cfg");
            var sandboxInput = new FileInfo("Sandbox.cfg");
            var result = string.Empty;
            // Matching is exact and case-sensitive. Anything not listed leaves result empty; for
            // example "db_state " with a trailing space returns "".
            switch (command)
            {
                case "db_state":
                    result = "OFFLINE";
                    break;
                case "Util_GetParam RecoverFilePath":
                    result = $"load systemcopy records from '{sandboxOutput}' NOLOGBACKUPDIR";
                        break;
                case "Util_GetParam RecoverFile":
                    result = $"load systemcopy records from \'{sandboxInput.FullName}\'";
                    break;
                case "medium_ProgressInfo":
                    // Cancelling the token ends the delay with a cancellation exception instead of
                    // returning the empty result.
                    await Task.Delay(1000, cancellationToken);
                    break;
                case "ProgressInfo":
                    await Task.Delay(5000, cancellationToken);
                    break;
            }
            
            return result;
        }
        
        public Task CloseAsync()
        {
            throw new NotImplementedException();
        }

        public Task CancelAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Always reports a live connection.
        /// </summary>
        public Task<bool> IsConnectedAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// The token is ignored because the result is already complete.
        /// </summary>
        public Task<bool> IsConnectedAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(true);
        }

        public Task OpenAsync()
        {
            return Task.CompletedTask;
        }

        public IDbAdminClient Client => throw new NotImplementedException();


    }

    public class SandboxDbmSessionManager : BackupSettings
    {
        public Task<IDbAdminSession> GetSessionAsync()
        {
            return GetSessionAsync(CancellationToken.None);
        }

        /// <summary>
        /// Each call builds a fresh session and returns it as an already completed task.
        /// </summary>
        public Task<IDbAdminSession> GetSessionAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult((IDbAdminSession)new SandboxDbAdminSession());
        }

        public bool Enabled => true;


    }
}
