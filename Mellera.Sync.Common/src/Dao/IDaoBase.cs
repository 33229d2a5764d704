/*
 * Declares the table check that DaoBase implements by creating a missing table.
 */
namespace Mellera.Sync.Common.Dao
{
    public interface IDaoBase
    {
        void ValidateTable();
    }
}
