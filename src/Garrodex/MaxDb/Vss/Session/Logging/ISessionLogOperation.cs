/*
 * A logged operation that records information, warning and error messages, each with optional
 * data, and status flags. It is IDisposable, so it is suited to a using block.
 */
using System;

using Garrodex.MaxDb.Vss.Session.Logging;

using Microsoft.Extensions.Logging;

namespace Garrodex.MaxDb.Vss.Session.Logging
{
    public interface ISessionLogOperation : IDisposable
    {
        void AddInformation(string message, object? data = null);
        void AddWarning(string message, object? data = null);
        void AddError(string message, object? data = null);
        void SetStatus(bool hasWarning, bool hasError);
    }
}
