using System.Threading.Tasks;

namespace Garrodex.MaxDb.Dbm.Sessions
{
    public interface IDbmSessionPool
    {
        Task<IDbAdminSession> RentAsync();
        /// <summary>
        /// False when the pool is full: the caller then disposes the session itself.
        /// </summary>
        Task<bool> ReturnAsync(IDbAdminSession session);
    }
}
