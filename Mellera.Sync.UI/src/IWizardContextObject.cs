/*
 * Holds the values the setup wizard steps share: computer name, sync folder, home and common
 * exclusions, and the common-sync choice.
 */
using System.Collections.Generic;

namespace Mellera.Sync.UI
{
    public interface IWizardContextObject
    {
        string ComputerName { get; set; }
        string SyncFolderLocation { get; set; }
        IEnumerable<string> HomeExcludeFolders { get; set; }
        IEnumerable<string> CommonExcludeFolders { get; set; }
        bool DoSyncCommon { get; set; }
    }
}
