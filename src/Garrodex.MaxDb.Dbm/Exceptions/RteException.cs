/*
 * An exception that holds both an error code and a return code. The constructors without an error
 * code fill it with the rt_runtime_error constant.
 */
using System;

namespace Garrodex.MaxDb.Dbm.Exceptions;

public class RteException : Exception
{
    private const int rt_runtime_error = 64828;

    /// <summary>
    /// Only this constructor sets ErrorCode directly. The others pass the constant through.
    /// </summary>
    public RteException(string message, int errorCode, int returnCode, Exception? inner = null)
        : base(message, inner)
    {
        ErrorCode = errorCode;
        ReturnCode = returnCode;
    }

    public int ErrorCode { get; }
    public int ReturnCode { get; }

    public RteException(string message, int returnCode) : this(message, rt_runtime_error, returnCode, null)
    {
    }

    public RteException(string message, int returnCode, Exception inner) : this(message, rt_runtime_error, returnCode,
        inner)
    {
    }
}
