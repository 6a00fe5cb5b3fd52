/*
 * Keeps each session's entries as a flat, numbered list that still records nesting through Level
 * and ParentId. The factory gives every log a fixed copy of the writers and initializes them;
 * operations then form a chain of listeners from the innermost open operation up to the log, so
 * each entry and each warning or error travels up that chain, the log numbering every entry and
 * passing it to all writers. Disposing an operation settles its result and reports it back up;
 * Close settles the log and lets each writer close and prune.
 */
namespace Garrodex.MaxDb.Vss.Session.Logging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Common.Logging;

/// <summary>
///     Creates each session's log, handing its entries to the registered session log writers.
/// </summary>
public class SessionLogFactory(IEnumerable<ISessionLogWriter> writers) : ISessionLogFactory
{
    public ISessionLog CreateSessionLog(SessionLogType type, Guid sessionId)
    {
        var log = new SessionLog(writers.ToList());
        log.Initialize(type, sessionId);
        return log;
    }
}

/// <summary>
///     The log of one session: its operations nest, and their warnings and errors set the session's Result.
/// </summary>
internal sealed class SessionLog(IReadOnlyList<ISessionLogWriter> writers) : ISessionLog, ISessionLogListener
{
    private readonly List<SessionLogEntry> _entries = new();
    private readonly List<SessionLogOperation> _openOperations = new();
    private bool _hasWarning;
    private bool _hasError;
    private bool _closed;

    public IEnumerable<SessionLogEntry> Entries => _entries;

    /// <summary>
    /// Error outranks warning, which outranks closing: a log with one warning that is never closed
    /// still reports CompletedWithWarnings rather than Incomplete.
    /// </summary>
    public SessionResult Result => _hasError ? SessionResult.Failed
        : _hasWarning ? SessionResult.CompletedWithWarnings
        : _closed ? SessionResult.Completed : SessionResult.Incomplete;

    public string SubType { get; private set; } = "";

    public ISessionLogOperation? CurrentOperation => _openOperations.LastOrDefault();

    public void Initialize(SessionLogType type, Guid sessionId)
    {
        foreach (var writer in writers)
            writer.Initialize(this, type, sessionId);
    }

    public void SetSubType(string subtype) => SubType = subtype;

    public void AddEntry(SessionLogEntry newEntry)
    {
        AddLogEntry(newEntry);
        // Only event entries carry a status; operation entries are just numbered and written.
        if (newEntry is SessionEventLogEntry logged)
            BubbleStatus(logged.Type == SessionEventLogEntryType.Warning, logged.Type == SessionEventLogEntryType.Error);
    }

    public void Close()
    {
        _closed = true;
        foreach (var writer in writers)
        {
            writer.Close();
            // Each writer prunes right after its own final write, synchronously and with no way to
            // cancel.
            writer.CleanupSessions(CancellationToken.None).AsTask().GetAwaiter().GetResult();
        }
    }

    public void SetStatus(bool hasWarning, bool hasError) => BubbleStatus(hasWarning, hasError);

    public ISessionLogOperation EnterOperation(ILog log, string message, object? data = null)
    {
        var parent = _openOperations.LastOrDefault();
        // The innermost open operation becomes the parent: entered under a level-1 operation, the
        // new one gets level 2 and that parent's Id, and its events level 3. Its constructor
        // already records the entry before it joins the open list.
        var operation = new SessionLogOperation((ISessionLogListener?)parent ?? this, log, new SessionLogOperationEntry
        {
            Message = message, Data = data, ParentId = parent?.Entry.Id, Level = (parent?.Entry.Level ?? 0) + 1,
            Started = DateTime.Now, Running = true
        });
        _openOperations.Add(operation);
        return operation;
    }

    public void SetReadyForSnapshot()
    {
        foreach (var writer in writers)
            writer.SetReadyForSnapshot();
    }

    public void SetPostSnapshot()
    {
        foreach (var writer in writers)
            writer.SetPostSnapshot();
    }

    public void LeaveOperation(SessionLogOperationEntry operationLogEntry)
    {
        // Removes the entry wherever it sits in the open list, then hands it to the writers again;
        // coming from Dispose it now carries its result and finish time.
        _openOperations.RemoveAll(o => o.Entry == operationLogEntry);
        foreach (var writer in writers)
            writer.WriteEntry(operationLogEntry);
    }

    public void AddLogEntry(SessionLogEntry logEntry)
    {
        // Sequence counts from 1 across all levels in order of arrival.
        logEntry.Sequence = _entries.Count + 1;
        _entries.Add(logEntry);
        foreach (var writer in writers)
            writer.WriteEntry(logEntry);
    }

    public void BubbleStatus(bool hasWarning, bool hasError)
    {
        // The flags only ever go from false to true.
        _hasWarning |= hasWarning;
        _hasError |= hasError;
    }
}

/// <summary>
///     One operation of a session log; its entries and status go to its listener, the parent operation or the log.
/// </summary>
internal sealed class SessionLogOperation : ISessionLogOperation, ISessionLogListener
{
    private readonly ISessionLogListener _listener;
    private readonly ILog _log;
    private bool _hasWarning;
    private bool _hasError;
    private bool _disposed;

    public SessionLogOperation(ISessionLogListener listener, ILog log, SessionLogOperationEntry entry)
    {
        _listener = listener;
        _log = log;
        Entry = entry;
        log.Info(entry.Message);
        listener.AddLogEntry(entry);
    }

    public SessionLogOperationEntry Entry { get; }

    public void AddInformation(string message, object? data = null)
    {
        _log.Info(message);
        Add(SessionEventLogEntryType.Information, message, data);
    }

    public void AddWarning(string message, object? data = null)
    {
        _log.Warn(message);
        Add(SessionEventLogEntryType.Warning, message, data);
        SetStatus(true, false);
    }

    public void AddError(string message, object? data = null)
    {
        _log.Error(message);
        Add(SessionEventLogEntryType.Error, message, data);
        SetStatus(false, true);
    }

    private void Add(SessionEventLogEntryType type, string message, object? data) =>
        AddLogEntry(new SessionEventLogEntry
            { Type = type, Message = message, Data = data, ParentId = Entry.Id, Level = Entry.Level + 1 });

    public void SetStatus(bool hasWarning, bool hasError)
    {
        _hasWarning |= hasWarning;
        _hasError |= hasError;
        // Passes on the incoming flags; each ancestor ORs in the same ones, so a warning three
        // levels down marks every enclosing operation and the log.
        _listener.BubbleStatus(hasWarning, hasError);
    }

    public void LeaveOperation(SessionLogOperationEntry operationLogEntry) => _listener.LeaveOperation(operationLogEntry);

    public void AddLogEntry(SessionLogEntry logEntry) => _listener.AddLogEntry(logEntry);

    public void BubbleStatus(bool hasWarning, bool hasError) => SetStatus(hasWarning, hasError);

    public void Dispose()
    {
        // A second Dispose does nothing, so the operation leaves only once.
        if (_disposed)
            return;
        _disposed = true;
        Entry.Running = false;
        Entry.Finisched = DateTime.Now;
        // The own flags include every descendant's, bubbled up through SetStatus.
        Entry.Result = _hasError ? SessionOperationResult.Failed
            : _hasWarning ? SessionOperationResult.CompletedWithWarnings : SessionOperationResult.Completed;
        _listener.LeaveOperation(Entry);
    }
}
