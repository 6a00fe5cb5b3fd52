/*
 * Contract for a receiver of an operation's finished entry, individual log entries and
 * warning/error status.
 */
using Garrodex.MaxDb.Vss.Session.Logging;

internal interface ISessionLogListener
{
    void LeaveOperation(SessionLogOperationEntry operationLogEntry);

    void AddLogEntry(SessionLogEntry logEntry);

    void BubbleStatus(bool hasWarning, bool hasError);
}
