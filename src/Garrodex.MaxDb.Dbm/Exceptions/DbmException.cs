/*
 * A DbException whose numeric code goes into the base ErrorCode and whose error id goes into
 * ErrorId, which is empty by default.
 */
using System;
using System.Data.Common;

namespace Garrodex.MaxDb.Dbm.Exceptions;

[Serializable]
public class DbmException : DbException
{
    public string ErrorId { get; } = "";

    public DbmException(int errorCode, string errorId, string msg)
        : base(msg, errorCode)
    {
        ErrorId = errorId;
    }

    public DbmException()
    {
    }
}
