/*
 * Stores, reads and removes one token container under a single key through the app-setting DAO,
 * turning it into JSON on save and back on read. The store keeps no state of its own besides the
 * DAO, so every call goes straight to it.
 */
using System.Threading;
using System.Threading.Tasks;
using Mellera.Api4.Wrapper.Converters;
using Mellera.Api4.Wrapper.Services;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Dto;

namespace Mellera.Sync.Common.Utils
{
    /// <summary>
    /// Keeps the tokens as one JSON value in the AppSettings table, so they share the settings
    /// database's transactions and go with DeleteApplicationSettings.
    /// </summary>
    public class DbTokenStore : ITokenStore
    {
        private const string TokenKey = "Token";

        private readonly IAppSettingDao m_AppSettingDao;

        public DbTokenStore(IAppSettingDao appSettingDao)
        {
            m_AppSettingDao = appSettingDao;
        }

        public async Task SaveAsync(ITokenContainer token, CancellationToken cancellationToken)
        {
            m_AppSettingDao.Save(TokenKey, await JsonConvertHelper.SerializeObjectAsync(token, cancellationToken));
        }

        public async Task<ITokenContainer> GetAsync(CancellationToken cancellationToken)
        {
            var json = m_AppSettingDao.Get(TokenKey);
            // A missing key gives null rather than an empty container, so callers see no token
            // before the first save or after a delete.
            if (json == null)
            {
                return null;
            }
            return await JsonConvertHelper.DeserializeObjectAsync<TokenContainer>(json, cancellationToken);
        }

        public Task DeleteAsync(CancellationToken cancellationToken)
        {
            m_AppSettingDao.Delete(TokenKey);
            // The delete itself is synchronous; the finished task only meets the async interface.
            return Task.FromResult(0);
        }
    }
}
