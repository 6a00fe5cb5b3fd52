// Opens a DBM session and sends the commands given:
//   DbmCli <host> <port> <database> <user> <password> <command>...   (host "" for this machine)
using System.Net;
using Garrodex.MaxDb.Dbm;
using Garrodex.MaxDb.Dbm.Exceptions;
using Garrodex.MaxDb.Dbm.Sessions;

// At least five arguments are needed before any command, and a run with exactly five only logs on
// and closes. Exit code 2 marks a usage error, which the program keeps apart from the 1 used for a
// failed log-on or command.
if (args.Length < 5)
{
    Console.Error.WriteLine("usage: DbmCli <host> <port> <database> <user> <password> <command>...");
    return 2;
}

var client = SocketDbAdminClientFactory.CreateDbConnection($"{args[0]}:{args[1]}", args[2]);
// NetworkCredential turns the plain password argument into a SecureString for the session, and
// `using var` disposes the session when the program returns.
using var session = new DbAdminSession(client, args[3], new NetworkCredential("", args[4]).SecurePassword);
try
{
    await session.OpenAsync();
    Console.WriteLine($"logged on to {args[2]} as {args[3]}");
}
catch (Exception e) when (e is DbmException or CommunicationException or RteException)
{
    Console.WriteLine($"log-on failed: {Describe(e)}");
    return 1;
}

// A failed command is counted and the loop goes on to the next one, so a single failure still
// gives exit code 1 after all commands have run.
var failed = 0;
foreach (var command in args.Skip(5))
{
    Console.WriteLine($"> {command}");
    try
    {
        Console.WriteLine(await session.SendCommandAsync(command));
    }
    catch (Exception e) when (e is DbmException or CommunicationException or RteException)
    {
        Console.WriteLine(Describe(e));
        failed++;
    }
}

await session.CloseAsync();
return failed == 0 ? 0 : 1;

// DBM error replies show their code and id, while transport and runtime errors show only their
// type name and message.
static string Describe(Exception e) => e is DbmException d
    ? $"ERR {d.ErrorCode},{d.ErrorId}: {d.Message}"
    : $"{e.GetType().Name}: {e.Message}";
