/*
 * Defines what each authentication method supplies: a name, initial request data, evaluation of a
 * server challenge and final password-based response bytes.
 */
namespace Garrodex.MaxDb.Dbm.Authentication
{
    using Garrodex.MaxDb.Dbm.DataStructures;

    internal abstract class AbstractAuthenticationMethod
    {
        public abstract string MethodName { get; }

        public abstract byte[] GetInitialData();

        public abstract byte[] Evaluate(DataRecordRow challenge);

        public abstract byte[] GetFinalData(string password, bool isUnicode);
    }
}
