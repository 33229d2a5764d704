/*
 * A string key-value settings store with save, read one or all, and delete one or all.
 */
using System.Collections.Generic;
namespace Mellera.Sync.Common.Dao
{
    public interface IAppSettingDao
    {
        void Save(string key, string value);
        void Delete();
        void Delete(string key);
        IDictionary<string, string> Get();
        string Get(string key);
    }
}
