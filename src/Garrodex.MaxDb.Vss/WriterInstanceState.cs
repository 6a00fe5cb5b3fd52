/*
 * Keeps one database's name and its local log-path list, which starts empty and is swapped as a
 * whole.
 */
namespace Garrodex.MaxDb.Vss;

public class WriterInstanceState
{
    private IReadOnlyList<string> _localLogPaths;

    public WriterInstanceState(string DatabaseName)
    {
        this.DatabaseName = DatabaseName;
        _localLogPaths = Array.Empty<string>();
    }

    public string DatabaseName { get; }

    public IReadOnlyList<string> LocalLogPaths
    {
        // Volatile access makes each newly set list reference visible across threads.
        get => Volatile.Read(ref _localLogPaths);
        set => Volatile.Write(ref _localLogPaths, value);
    }
}
