/*
 * Copies another command's text and shared result object, and adds logon data.
 */
namespace Garrodex.MaxDb.Dbm.Authentication;

public class AuthenticationCommand(DbmCommand otherCommand, string logonData)
    : DbmCommand(otherCommand, null)
{
    public string LogonData { get; } = logonData;
}
