namespace Garrodex.MaxDb.Dbm.Authentication;

/// <summary>
/// Logs on for a USER_LOGON command, sending what it needs through the given command handler.
/// </summary>
public interface IAuthenticationHandler
{
    Task HandleAuthenticationAsync(AuthenticationCommand command, object context,
        IAsyncCommandWithContextHandler<DbmCommand> commandHandler, CancellationToken cancellationToken);
}
