/*
 * A DbException for communication failures that can take a message, an inner exception, or a
 * message with a return code.
 */
using System;
using System.Data.Common;

namespace Garrodex.MaxDb.Dbm.Exceptions;

public class CommunicationException : DbException
{
    public CommunicationException()
    {
        
    }
    /// <summary>
    /// The return code is stored as the base ErrorCode.
    /// </summary>
    public CommunicationException(string message, int returnCode) : base(message, returnCode)
    {
    }

    public CommunicationException(string message, Exception inner) : base(message, inner)
    {
    }

    public CommunicationException(string message)
        : base(message)
    {
    }
}
