// DBM server stand-in: command line start (dotnet run --project stubs/DbmServer -- [--state FILE] [--port N] [--packet-size N]).
using DbmServerStub;

string Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var statePath = Option("--state") ?? Path.Combine(AppContext.BaseDirectory, "dbmserver.json");
var state = DbmState.Load(statePath);
if (Option("--packet-size") is { } packetSize)
    state.PacketSize = int.Parse(packetSize);
state.LogWriter = Console.Out;

using var server = new DbmServer(state, int.Parse(Option("--port") ?? "7210")).Start();
Console.WriteLine($"DBM stand-in serving database {state.Database} on 127.0.0.1:{server.Port} " +
                  $"(state {Path.GetFullPath(statePath)}, packet size {state.PacketSize}); Ctrl+C stops.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
