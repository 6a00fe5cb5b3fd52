/*
 * Lets a caller step through alternative authentication handlers, moving on to the next one after
 * each failure.
 */
using Garrodex.MaxDb.Dbm.Exceptions;

namespace Garrodex.MaxDb.Dbm.Authentication
{
    internal interface IAuthenticationStack
    {
        bool Next(DbmException exception);
        void Reset();
        IAuthenticationHandler Current { get; }

    }
}
