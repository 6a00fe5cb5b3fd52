using System;
using System.Collections;
using System.Collections.Generic;

using Common.Logging;

namespace Garrodex.MaxDb.Vss.Session.Logging
{
    /// <summary>
    /// Log for one session; Result reflects the warnings and errors reported through SetStatus.
    /// </summary>
    public interface ISessionLog
    {
        IEnumerable<SessionLogEntry> Entries { get; }

        SessionResult Result { get; }

        string SubType { get; }

        /// <summary>
        /// Initialization for internal use only.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="sessionId">The parameter equals to the VSS backup components GUID</param>
        public void Initialize(SessionLogType type, Guid sessionId);

        public void SetSubType(string subtype);

        void AddEntry(SessionLogEntry newEntry);

        void Close();

        void SetStatus(bool hasWarning, bool hasError);
        /// <summary>
        /// The innermost open operation, or null when none is open.
        /// </summary>
        public ISessionLogOperation? CurrentOperation { get; }
        /// <summary>
        /// Opens a nested operation that becomes CurrentOperation until it is disposed.
        /// </summary>
        public ISessionLogOperation EnterOperation(ILog log, string message, object? data = null);

        public void SetReadyForSnapshot();
        public void SetPostSnapshot();
    }
}
