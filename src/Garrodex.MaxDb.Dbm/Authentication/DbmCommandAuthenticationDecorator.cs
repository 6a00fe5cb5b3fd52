/*
 * Wraps a DBM command handler: commands that convert to an authentication command go to the
 * authentication handler, which is given the wrapped handler, and all other commands pass straight
 * to the wrapped handler.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Garrodex.MaxDb.Dbm.Authentication
{
    public class
        DbmCommandAuthenticationDecorator : IAsyncCommandWithContextHandler<DbmCommand>
    {
        readonly IAuthenticationHandler _authenticationHandler;

        readonly IAsyncCommandWithContextHandler<DbmCommand> _decoratedHandler;

        public DbmCommandAuthenticationDecorator(IAsyncCommandWithContextHandler<DbmCommand> decoratedHandler,
            IAuthenticationHandler authenticationHandler)
        {
            _decoratedHandler = decoratedHandler;
            _authenticationHandler = authenticationHandler;
        }


        public async Task HandleCommandAsync(DbmCommand command, object context, CancellationToken cancellationToken)
        {
            // A null result marks the command as not an authentication command.
            var authenticationCommand = command.AsAuthenticationCommand();
            if (authenticationCommand is not null)
            {
                await _authenticationHandler
                    .HandleAuthenticationAsync(authenticationCommand, context, _decoratedHandler, cancellationToken)
                    .ConfigureAwait(false);
                // Returning here keeps the command from reaching the wrapped handler a second
                // time, because only the authentication handler decides whether to invoke it.
                return;
            }

            await _decoratedHandler.HandleCommandAsync(command, context, cancellationToken).ConfigureAwait(false);
        }
    }
}
