/*
 * Picks one root folder of a given RootFolderType out of the full list the settings service
 * returns. Each helper fetches the whole list again.
 */
using Mellera.Api4.Wrapper.Entities;
using Mellera.Api4.Wrapper.Services;
using System.Linq;
using System.Threading.Tasks;

namespace Mellera.Api4.Wrapper.Extensions
{
    public static class ISettingsServiceExtensions
    {
        public static async Task<RootFolder> GetHomeRootFolder(this ISettingsService settingsService)
        {
            var folders = await settingsService.GetRootFoldersAsync();
            // SingleOrDefault returns null when no folder has this type and throws
            // InvalidOperationException when more than one does.
            return folders.SingleOrDefault(r => r.RootFolderType == RootFolderType.Files);
        }

        public static async Task<RootFolder> GetCommonRootFolder(this ISettingsService settingsService)
        {
            var folders = await settingsService.GetRootFoldersAsync();
            return folders.SingleOrDefault(r => r.RootFolderType == RootFolderType.Common);
        }

        public static async Task<RootFolder> GetBackupRootFolder(this ISettingsService settingsService)
        {
            var folders = await settingsService.GetRootFoldersAsync();
            return folders.SingleOrDefault(r => r.RootFolderType == RootFolderType.Backup);
        }

    }
}
