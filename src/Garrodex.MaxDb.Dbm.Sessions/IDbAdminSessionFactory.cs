namespace Garrodex.MaxDb.Dbm.Sessions
{
    public interface IDbAdminSessionFactory<T>
    {
        T CreateSession();
    }
}
