/*
 * Exception type for licensing errors, with the three usual constructors that pass the message and
 * inner exception to Exception.
 */
using System;

namespace Garrodex.MaxDb.Vss;

public class LicensingException : Exception
{
    public LicensingException()
    {
    }

    public LicensingException(string message) : base(message)
    {
    }

    public LicensingException(string message, Exception inner) : base(message, inner)
    {
    }
}
