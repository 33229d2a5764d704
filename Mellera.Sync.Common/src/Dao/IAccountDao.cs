/*
 * Reads the stored account and offers no way to write it.
 */
using Mellera.Sync.Common.Entities;

namespace Mellera.Sync.Common.Dao
{
    public interface IAccountDao
    {
        IAccount Get();
    }
}
