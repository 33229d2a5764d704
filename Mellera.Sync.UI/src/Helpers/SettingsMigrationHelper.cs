/*
 * Moves an older password-based setup to token sign-in against the newer API. IsMigrationNeeded
 * reports true when no token is stored but a temporary password still exists.
 * MigrateAuthentication then signs in with the stored username and that password, removes the
 * password, and records the API host and account id. RepairSyncFolders rewrites each stored sync
 * folder's root folder id from the root folders the server returns. All three methods share the
 * services passed once to the constructor.
 */
using IdentityModel.Client;
using log4net;
using Mellera.Api4.Wrapper.Configuration;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Services;
using Mellera.Sync.Common.Dao;
using Mellera.Sync.Common.Entities;
using Mellera.Sync.Common.Helpers;
using Mellera.Sync.Common.Utils;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;

namespace Mellera.Sync.UI.Helpers
{
    class SettingsMigrationHelper
    {
        private IUsersService m_UserService;
        private ISettingsService m_SettingsService;
        private ITokenStore m_TokenStore;
        private ISyncFolderDao m_SyncFolderDao;
        private Mellera.Sync.Common.Utils.Client m_Client;
        private ServiceOptions m_ServiceOptions;
        private IIdentityService m_IdentityService;

        public SettingsMigrationHelper(IIdentityService identityService, IUsersService usersService, ISettingsService settingsService, ITokenStore tokenStore, ISyncFolderDao syncFolderDao, Mellera.Sync.Common.Utils.Client client, ServiceOptions serviceOptions)
        {
            m_IdentityService = identityService;
            m_UserService = usersService;
            m_SettingsService = settingsService;
            m_TokenStore = tokenStore;
            m_SyncFolderDao = syncFolderDao;
            m_Client = client;
            m_ServiceOptions = serviceOptions;
        }

        internal async Task<bool> IsMigrationNeeded()
        {
            // Async flow is enabled so that the scope follows the awaited token read; Complete
            // runs before the return, so the scope ends completed.
            using(var tx = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
            {
                bool needsUpgrade;
                var tokenEntity = await m_TokenStore.GetAsync();
                if(tokenEntity == null && ApplicationHelper.GetTemporaryPassword() != null)
                {
                    needsUpgrade = true;
                }
                else
                {
                    needsUpgrade = false;
                }

                tx.Complete();
                return needsUpgrade;

            }
            
        }

        internal async Task MigrateAuthentication()
        {
            // Skipped when an access token already exists, so a repeat call after a successful
            // sign-in does nothing.
            if (await m_IdentityService.GetAccessTokenAsync() == null)
            {
                var username = ApplicationHelper.GetUsername();
                var password = ApplicationHelper.GetTemporaryPassword();
                // These are set before AuthenticateAsync. The temporary password is removed only
                // after that call returns, so a failed sign-in leaves it stored and
                // IsMigrationNeeded still reports true.
                ApplicationHelper.SetIsResourceOwnerFlow(true);
                this.m_Client.SetClientToResourceId();
                await m_IdentityService.AuthenticateAsync(username, password);
                ApplicationHelper.RemoveTemporaryPassword();

                // The API address from the identity token goes both to the stored hostname and to
                // the live service options before the account id is fetched.
                var webApiUrl = (await m_IdentityService.GetIdentityTokenAsync()).WebUrlApi;
                ApplicationHelper.SetHostname(webApiUrl);
                this.m_ServiceOptions.BaseUri = new Uri(webApiUrl);
                ApplicationHelper.SetAccountId((await m_UserService.GetMeAsync()).Id);
            }
            
        }
        internal async Task RepairSyncFolders()
        {
            //Needed because new RootFolderIds in new API
            var rootFolders = await m_SettingsService.GetRootFoldersAsync();

            // Each stored folder is copied into the writable SyncFolder so that its root id can be
            // replaced before it is saved back.
            var syncFoldersWithRootIdBroken = this.m_SyncFolderDao.GetAll().Select(s => new SyncFolder(s));
            foreach(var syncFolder in syncFoldersWithRootIdBroken)
            {
                Guid correctedRootId;
                // Team folders take the Common root and all others take Files. Single throws when
                // the server returns zero or several roots of that type, which stops the loop
                // after the earlier folders have already been saved.
                if (syncFolder.IsTeam)
                {
                    correctedRootId = rootFolders.Single(r => r.RootFolderType == RootFolderType.Common).Id;
                }
                else
                {
                    correctedRootId = rootFolders.Single(r => r.RootFolderType == RootFolderType.Files).Id;
                }
                
                syncFolder.RootFolderId = correctedRootId;
                m_SyncFolderDao.Save(syncFolder);
            }
            
        }

        /// <summary>
        /// A writable copy of an ISyncFolder that carries all five of its properties back to the
        /// DAO.
        /// </summary>
        private class SyncFolder : ISyncFolder
        {
            public SyncFolder(ISyncFolder syncFolder)
            {
                LocalReplicaId = syncFolder.LocalReplicaId;
                RemoteReplicaId = syncFolder.RemoteReplicaId;
                RootFolderId = syncFolder.RootFolderId;
                LocalPath = syncFolder.LocalPath;
                IsTeam = syncFolder.IsTeam;
            }
            public Guid LocalReplicaId { get; set; }
            public Guid RemoteReplicaId { get; set; }
            public Guid RootFolderId { get; set; }
            public string LocalPath { get; set; }
            public bool IsTeam { get; set; }
        }
    }
}
