/*
 * Runs a challenge-response login against the dbm. Authenticate proposes every configured method
 * with its initial data in one USER_GETCHALLENGE request, and drops any method whose initial data
 * fails. It then reads which method the server chose and passes each server challenge to that
 * method's Evaluate. While Evaluate returns bytes, they go back in another USER_GETCHALLENGE
 * round; once it returns null, GetFinalData builds the closing USER_RESPONSE command. All traffic
 * goes through SendCommand, which wraps the stored context in an uncompressed SocketContext and
 * returns the command result.
 */
using System.Linq;

namespace Garrodex.MaxDb.Dbm.Authentication
{
    using Garrodex.MaxDb.Dbm.DataStructures;
    using System;
    using System.Collections.Generic;
    using System.Security.Authentication;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /**
     * 
     * Manages the dbm authentication methods which are proposed to the dbm.
     * <p>
     * 
     * <pre>
     * USER_GETCHALLENGE &lt;user&gt; METHODS
     *  &lt;method name&gt; &lt;initial data&gt;
     *  ...
     * </pre>
     * 
     * The Dbm returns the selected method and its initial data
     * based on the methods which are avaiable and allowed in the Dbm instance.
     */

    internal class AuthenticationManager
    {
        /// <summary>
        /// Context object handed over at construction; SendCommand wraps it in a new SocketContext
        /// for each command.
        /// </summary>
        private readonly object _context;

        private readonly IAsyncCommandWithContextHandler<DbmCommand> _commandHandler;

        private readonly IEnumerable<AbstractAuthenticationMethod> _authMethods;

        public AuthenticationManager(object context, IAsyncCommandWithContextHandler<DbmCommand> commandHandler, IEnumerable<AbstractAuthenticationMethod> methods)
        {
            _context = context;
            _commandHandler = commandHandler;
            _authMethods = methods;
        }

        public async Task Authenticate(string username, string password, CancellationToken cancellationToken)
        {
            var requestBuilder = new StringBuilder();

            // Works on a copy so that methods removed for failing stay removed only for this call.
            var authMethods = new List<AbstractAuthenticationMethod>(_authMethods);

            bool restart;
            do
            {
                // Produces e.g. "USER_GETCHALLENGE u METHODS  A 0A1B  B 2C3D " with one name and
                // one upper-case hex block per non-null method, each followed by a trailing space.
                requestBuilder.Append("USER_GETCHALLENGE " + username + " METHODS");
                restart = false;
                foreach (var method in authMethods)
                {
                    if (method != null)
                    {
                        try
                        {
                            requestBuilder.Append(' ');
                            requestBuilder.Append(method.MethodName);
                            requestBuilder.Append(" ");
                            requestBuilder.Append(method.GetInitialData().HexToString().ToUpperInvariant());
                            requestBuilder.Append(" ");
                        }
                        catch (AuthenticationException)
                        {
                            // A method that cannot produce initial data is removed and the request
                            // is rebuilt from scratch without it. The break is required because
                            // the list has just been changed during the foreach, and continuing
                            // that enumeration would throw.
                            authMethods.Remove(method);
                            requestBuilder = new StringBuilder();
                            restart = true;
                            if (authMethods.Count == 0)
                            {
                                throw new AuthenticationException("No authentication method available.");
                            }
                            break;
                        }
                    }
                }
            } while (restart);


            string reply;
            AbstractAuthenticationMethod authMethod;
            byte[] authFinalData;

            do
            {
                reply = await SendCommand(requestBuilder.ToString(), cancellationToken).ConfigureAwait(false);
                // The reply starts with the chosen method name, ended by a space or, if there is
                // none, by a newline; for "SCRAMMD5 0A..." the name is "SCRAMMD5".
                var endOfMethod = reply.IndexOf(' ');
                if (endOfMethod == -1)
                {
                    endOfMethod = reply.IndexOf('\n');
                    if (endOfMethod == -1)
                    {
                        throw new AuthenticationException("No authentication method available.");
                    }
                }
                var methodName = reply.Substring(0, endOfMethod);
                // Skips every separator so that endOfMethod lands on the first character of the
                // hex challenge.
                while (reply[endOfMethod] == ' ' || reply[endOfMethod] == '\n')
                {
                    endOfMethod++;
                }

                // Fewer than eight characters left after the name is treated as a corrupt reply.
                if (reply.Length - endOfMethod < 8)
                {
                    throw new AuthenticationException("Corrupt order packet. Please contact support [" + reply + "].");
                }

                // Remove spaces andLf's
                reply = reply.Substring(endOfMethod, reply.Length - endOfMethod).Trim();

                // find method
                authMethod = authMethods.FirstOrDefault(method => method?.MethodName == methodName);

                // The challenge is framed as a one-field record: two fixed bytes, then a single
                // length byte, then the data. A 20-byte challenge gives 00 01 14 followed by the
                // bytes. NextField positions the row on that field before Evaluate reads it.
                var methodHeader = new byte[] { 0x0, 0x1, 0x0 };

                var reply_buf = reply.HexStringToByteArray();

                methodHeader[2] = (byte)reply_buf.Length;

                var evalBytes = new byte[methodHeader.Length + reply_buf.Length];

                Buffer.BlockCopy(methodHeader, 0, evalBytes, 0, methodHeader.Length);
                Buffer.BlockCopy(reply_buf, 0, evalBytes, methodHeader.Length, reply_buf.Length);

                var challengeRecord = new DataRecordRow(new ByteArrayData(evalBytes));
                challengeRecord.NextField();

                authFinalData = authMethod?.Evaluate(challengeRecord);

                // In a do-while, continue jumps to the loop condition, which is false here, so a
                // null result ends the rounds.
                if (authFinalData == null)
                    continue;

                // ... build followup command if necessary
                requestBuilder = new StringBuilder();
                // A further round names only the chosen method, followed by the evaluated bytes as
                // upper-case hex.
                requestBuilder.Append("USER_GETCHALLENGE " + username + " METHODS ");
                requestBuilder.Append(methodName);
                requestBuilder.Append(" ");
                requestBuilder.Append(authFinalData.HexToString().ToUpperInvariant());
            }
            while (authFinalData != null);
            // After the last round the password-based response is sent; its reply text is not
            // inspected here.
            await SendCommand(GetFinalDbmConnectCmd(password, authMethod), cancellationToken).ConfigureAwait(false);
        }



        private async Task<string> SendCommand(string cmdString, CancellationToken cancellationToken)
        {
            // Authentication traffic is always sent with compression switched off.
            var ctx = new SocketContext(_context) {NoCompression = true};
            var command = new DbmCommand(cmdString);
            await _commandHandler.HandleCommandAsync(command, ctx, cancellationToken).ConfigureAwait(false);
            return command.Result;
        }

        private static string GetFinalDbmConnectCmd(string password, AbstractAuthenticationMethod authenticationMethod)
        {
            // Any character above 0xFF marks the password as Unicode for GetFinalData.
            var isUnicode = !BaseAuthenticationHandler.isIso8859_1(password);
            return "USER_RESPONSE " + authenticationMethod?.MethodName + " " + authenticationMethod?.GetFinalData(password, isUnicode).HexToString().ToUpperInvariant();
        }
    }
}
