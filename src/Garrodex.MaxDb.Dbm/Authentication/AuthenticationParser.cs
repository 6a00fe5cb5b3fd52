/*
 * Supplies the login handlers and the pieces they share. AsAuthenticationCommand recognises a
 * USER_LOGON command. SplitUserPassword turns its logon data into a user name and an upper-cased
 * password. The default handler runs AuthenticationManager's multi-method exchange.
 * FallbackAuthenticationStack swaps in a single SCRAMMD5 exchange or plain pass-through, depending
 * on the dbm error code. Both challenge-based handlers resend the original logon when the
 * challenge step raises AuthenticationException. ScramBase derives a client proof from salt,
 * password and both challenges, using the hash and HMAC its subclass chooses.
 */
using System.Threading;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace Garrodex.MaxDb.Dbm.Authentication
{
    using Garrodex.MaxDb.Dbm.Exceptions;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Authentication;

    internal abstract class BaseAuthenticationHandler : IAuthenticationHandler
    {
        public abstract Task HandleAuthenticationAsync(AuthenticationCommand command, object context,
            IAsyncCommandWithContextHandler<DbmCommand> commandHandler, CancellationToken cancellationToken);

        internal static bool isIso8859_1(string str)
        {
            // True when every character fits in one byte; an empty string also counts as ISO
            // 8859-1.
            return str.All(c => c <= 0xFF);
        }

        /// <summary>
        /// Splits at the first comma only, so "user,pw,x" gives "user" and "PW,X". The password is
        /// upper-cased with invariant rules. A missing comma raises ERR_USRFAIL 40586.
        /// </summary>
        protected static (string username, string password) SplitUserPassword(string logonData)
        {
            var firstIndex = logonData.IndexOf(',');
            if (-1 == firstIndex)
            {
                throw new DbmException(40586, "ERR_USRFAIL:", "User authorization failed [password not set]");
            }

            var username = logonData.Substring(0, firstIndex);
            var password = logonData.Substring(firstIndex + 1, logonData.Length - (firstIndex + 1)).ToUpperInvariant();

            return (username, password);
        }
    }

    internal class BasicAuthenticationHandler : IAuthenticationHandler
    {
        /// <summary>
        /// Forwards the logon command unchanged, with no challenge exchange.
        /// </summary>
        public async Task HandleAuthenticationAsync(AuthenticationCommand command, object context, IAsyncCommandWithContextHandler<DbmCommand> commandHandler, CancellationToken cancellationToken)
        {
            await commandHandler.HandleCommandAsync(command, context,cancellationToken).ConfigureAwait(false);
        }
    }

    internal static class DbmCommandAuthExtensions
    {
        /// <summary>
        /// Returns null for anything that does not start with USER_LOGON in any letter case.
        /// Otherwise the trimmed remainder becomes the logon data, so " user_logon u,p " gives
        /// "u,p".
        /// </summary>
        public static AuthenticationCommand AsAuthenticationCommand(this DbmCommand command)
        {
            var normalizedCommand = command.Command;
            normalizedCommand = normalizedCommand.Trim();
            if (!normalizedCommand.ToUpperInvariant().StartsWith("USER_LOGON")) return null;
            normalizedCommand = normalizedCommand.Substring("USER_LOGON".Length, normalizedCommand.Length - "USER_LOGON".Length).Trim();
            return new AuthenticationCommand(command, normalizedCommand);
        }
    }

    /// <summary>
    /// Default authentication handler
    /// </summary>
    internal class DefaultAuthenticationHandler : BaseAuthenticationHandler
    {
        private readonly IEnumerable<AbstractAuthenticationMethod> _authenticationMethods;

        public DefaultAuthenticationHandler(IEnumerable<AbstractAuthenticationMethod> authMethods)
        {
            _authenticationMethods = authMethods;
        }

        /// <summary>
        /// Builds fresh method instances on each read; this order is the order in which the methods
        /// are proposed to the server.
        /// </summary>
        public static IEnumerable<AbstractAuthenticationMethod> DefaultAuthMethods =>
        [
            new ScramSha256Authentication(),
            new ScramMd5Authentication(),
            new ScramMd5AuthenticationV1()
        ];

        public DefaultAuthenticationHandler()
            :this(DefaultAuthMethods)
        { }


        public override async Task HandleAuthenticationAsync(AuthenticationCommand command, object context, IAsyncCommandWithContextHandler<DbmCommand> commandHandler, CancellationToken cancellationToken)
        {
            var (username, password) = SplitUserPassword(command.LogonData);

            // Any AuthenticationException from the exchange, including having no usable method or
            // getting a corrupt reply, leads to a plain USER_LOGON. It uses the unmodified logon
            // data, so the password goes out in its original case.
            try
            {
                var auth = new AuthenticationManager(context, commandHandler, _authenticationMethods);
                await auth.Authenticate(username, password, cancellationToken).ConfigureAwait(false);
            }
            catch (AuthenticationException)
            {
                // Fallback to basic authentication, send original command
                await commandHandler.HandleCommandAsync(new DbmCommand(command, "USER_LOGON " + command.LogonData), context, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Fallback authentication handler using the SCRAMMD5 challenge
    /// </summary>
    internal class FallbackAuthenticationHandler : BaseAuthenticationHandler
    {
        public override async Task HandleAuthenticationAsync(AuthenticationCommand command, object context, IAsyncCommandWithContextHandler<DbmCommand> commandHandler, CancellationToken cancellationToken)
        {
            // Fallback authentication
            // Expecting answer from server like this : OK SCRAMMD5 2C8F62F968A078A7611E339D36F3B3F8
            var authentication = new ScramMd5Authentication();

            var (username, password) = SplitUserPassword(command.LogonData);

            string response;

            try
            {
                // Proposes only SCRAMMD5, with this instance's client challenge as the initial
                // data; the same instance later parses the server challenge and builds the final
                // data.
                response = await SendCommand(command, context, "USER_GETCHALLENGE " + username + " METHODS SCRAMMD5 " + authentication.GetClientChallenge().HexToString().ToUpperInvariant(), commandHandler, cancellationToken).ConfigureAwait(false);
            }
            catch (AuthenticationException)
            {
                // Fallback, send original command
                await SendCommand(command, context, command.Command, commandHandler, cancellationToken).ConfigureAwait(false);
                // After an AuthenticationException the original command text is sent unchanged and
                // the handler stops.
                return;
            }
            catch (DbmException e)
            {
                // A server that rejects the challenge command with ERR_COMMAND 40559 gets the
                // original command instead; other dbm errors propagate.
                if (e.ErrorId.Equals("ERR_COMMAND", StringComparison.CurrentCultureIgnoreCase) &&
                    e.ErrorCode == 40559)
                {
                    await SendCommand(command, context, command.Command, commandHandler, cancellationToken).ConfigureAwait(false);
                    return;
                }

                throw;
            }

            // The expected reply is "SCRAMMD5", a newline, then the hex challenge; a different
            // method name or a missing newline is reported as ERR_USRFAIL.
            if (!response.StartsWith("SCRAMMD5"))
            {
                throw new DbmException(40586, "ERR_USRFAIL:", "User authorization failed [unknown authentication algorithm received]");
            }

            var i = response.IndexOf('\n');
            if (-1 == i)
            {
                throw new DbmException(40586, "ERR_USRFAIL:", "User authorization failed [wrong format of server challenge]");
            }

            response = response.Substring(i + 1, response.Length - (i + 1)).Trim();

            try
            {
                authentication.ParseServerChallenge(response.HexStringToByteArray());

                var iso88591 = isIso8859_1(password);
                // Unlike AuthenticationManager's response, this USER_RESPONSE names no method.
                await SendCommand(command, context, "USER_RESPONSE " + authentication.GetFinalData(password, !iso88591).HexToString().ToUpperInvariant(), commandHandler, cancellationToken).ConfigureAwait(false);
            }
            catch (AuthenticationException e)
            {
                // Failures while parsing the challenge or computing the response become
                // ERR_USRFAIL 40586 carrying the exception text.
                throw new DbmException(40586, "ERR_USRFAIL:", "User authorization failed [" + e + "]");
            }
        }

        /// <summary>
        /// Each command is derived from the original authentication command and sent without
        /// compression; the reply text is read from its Result.
        /// </summary>
        private static async Task<string> SendCommand(DbmCommand authCommand, object context, string cmdString, IAsyncCommandWithContextHandler<DbmCommand> commandHandler, CancellationToken cancellationToken)
        {
            var ctx = new SocketContext(context) {NoCompression = true};
            var command = new DbmCommand(authCommand, cmdString);
            await commandHandler.HandleCommandAsync(command, ctx, cancellationToken).ConfigureAwait(false);
            return command.Result;
        }
    }

    /// <summary>
    /// Selects the handler for the next logon attempt from the last dbm error, starting from the
    /// handler given at construction.
    /// </summary>
    internal class FallbackAuthenticationStack : IAuthenticationStack
    {
        private readonly IAuthenticationHandler _defaultAuthenticationHandler;

        public FallbackAuthenticationStack(IAuthenticationHandler defaultHandler)
        {
            Current = defaultHandler;
            _defaultAuthenticationHandler = defaultHandler;
        }

        public IAuthenticationHandler Current { get; private set; }

        /// <summary>
        /// A null exception leaves Current unchanged. Code 40559 selects pass-through and 40590 the
        /// SCRAMMD5 handler. Any other code is rethrown, so this method never returns false.
        /// </summary>
        public bool Next(DbmException exception)
        {
            if (exception == null) return true;
            switch (exception.ErrorCode)
            {
                // Try fallback to previous authentication stack
                case 40559:
                    Current = new BasicAuthenticationHandler();
                    break;
                case 40590:
                    Current = new FallbackAuthenticationHandler();
                    break;
                default:
                    throw exception;
            }

            return true;
        }

        public void Reset()
        {
            // Restores the handler given at construction.
            Current = _defaultAuthenticationHandler;
        }
    }

    internal abstract class ScramBase
    {
        protected abstract System.Security.Cryptography.HashAlgorithm CreateHashAlgorithm();

        protected abstract System.Security.Cryptography.HMAC CreateHMAC(byte[] key);

        /// <summary>
        /// Computes the client proof from salt, password, client challenge and server challenge
        /// </summary>
        public byte[] GetClientProof(byte[] salt, byte[] password, byte[] clientChallenge, byte[] serverChallenge)
        {
            // token is the HMAC keyed by the password over the salt; tokenhash is H(token) and
            // serverkeyhash is H(tokenhash). The proof is the HMAC keyed by serverkeyhash over
            // salt, server challenge and client challenge, XORed byte by byte with tokenhash.
            var hash = CreateHashAlgorithm();
            var token = CreateHMAC(password).ComputeHash(salt);
            var tokenhash = hash.ComputeHash(token);
            var serverkeyhash = hash.ComputeHash(tokenhash);
            // The concatenation order is salt, then server challenge, then client challenge.
            var buf = new byte[salt.Length + serverChallenge.Length + clientChallenge.Length];
            Buffer.BlockCopy(salt, 0, buf, 0, salt.Length);
            Buffer.BlockCopy(serverChallenge, 0, buf, salt.Length, serverChallenge.Length);
            Buffer.BlockCopy(clientChallenge, 0, buf, salt.Length + serverChallenge.Length, clientChallenge.Length);
            var clientproof = CreateHMAC(serverkeyhash).ComputeHash(buf);
            var result = new byte[clientproof.Length];
            // Indexing tokenhash with the HMAC length needs both to be the same size; with MD5
            // both are 16 bytes.
            for (var j = clientproof.Length - 1; j >= 0; j--)
            {
                result[j] = (byte)(clientproof[j] ^ tokenhash[j]);
            }
            return result;
        }
    }

    /// <summary>
    /// MD5 based variant of the SCRAM client proof
    /// </summary>
    internal class ScramMD5 : ScramBase
    {
        protected override System.Security.Cryptography.HashAlgorithm CreateHashAlgorithm()
        {
            // MD5 and HMAC-MD5 both yield 16 bytes, so the XOR in GetClientProof lines up.
            return System.Security.Cryptography.MD5.Create();
        }

        protected override System.Security.Cryptography.HMAC CreateHMAC(byte[] key)
        {
            return new System.Security.Cryptography.HMACMD5(key);
        }
    }
}
