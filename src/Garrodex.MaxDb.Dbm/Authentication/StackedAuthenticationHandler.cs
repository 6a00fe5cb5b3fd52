/*
 * Runs the handlers offered by an authentication stack one at a time. After the stack is reset,
 * each DbmException from the current handler is caught and handed to Next, which decides whether
 * another handler is tried. The first handler that completes without a DbmException ends the loop,
 * and exceptions of other types propagate unchanged.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Garrodex.MaxDb.Dbm.Authentication
{
    internal class StackedAuthenticationHandler : IAuthenticationHandler
    {
        private IAuthenticationStack _authenticationStack;

        public StackedAuthenticationHandler(IAuthenticationStack authenticationStack)
        {
            _authenticationStack = authenticationStack;
        }

        public async Task HandleAuthenticationAsync(AuthenticationCommand command, object context,
            IAsyncCommandWithContextHandler<DbmCommand> commandHandler, CancellationToken cancellationToken)
        {
            Exceptions.DbmException ex = null;
            // Resets the stack so that every call starts from its first handler, and the first
            // Next receives a null exception.
            _authenticationStack.Reset();
            while (_authenticationStack.Next(ex))
            {
                try
                {
                    await _authenticationStack.Current.HandleAuthenticationAsync(command, context, commandHandler, cancellationToken)
                        .ConfigureAwait(false);
                    break;
                }
                catch (Exceptions.DbmException e)
                {
                    ex = e;
                }
            }
        }
    }
}
