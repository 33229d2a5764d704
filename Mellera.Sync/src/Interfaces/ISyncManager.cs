/*
 * Control surface for syncing: initializing, creating the sync folders, getting the home and team
 * folders, moving them or setting their exclusions, starting, stopping, running a sync for both
 * roots or one, and unlinking.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Mellera.Sync.Common.Entities;

namespace Mellera.Sync.Interfaces
{
    public interface ISyncManager
    {
        void Initialize();
        Task CreateSyncFolders(string localPath, string computerName, bool createCommon);
        ISyncFolder GetHomeSyncFolder();
        ISyncFolder GetTeamSyncFolder();
        void MoveSyncFolder(ISyncFolder syncFolder, string toPath);
        void SetExcludeFolders(ISyncFolder syncFolder, IEnumerable<string> excludeFolders);
        Task UnlinkAsync();
        void Start();
        void Stop();
        void DoSync();
        void DoSync(bool isTeam);
    }
}
