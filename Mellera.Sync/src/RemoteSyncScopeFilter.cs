using System.Collections.Generic;
using System.IO;
using Mellera.Sync.Helpers;
using Mellera.Sync.Models;

namespace Mellera.Sync
{
    /// <summary>
    /// The server-side twin of the local FileSyncScopeFilter: leaves out the excluded folders (paths
    /// relative to the sync root) with everything below them, and the files whose name matches an
    /// excluded pattern.
    /// </summary>
    internal class RemoteSyncScopeFilter
    {
        private readonly IEnumerable<string> m_ExcludedFolders;
        private readonly IEnumerable<string> m_ExcludedFiles;

        public RemoteSyncScopeFilter(IEnumerable<string> excludedFolders, IEnumerable<string> excludedFiles)
        {
            m_ExcludedFolders = excludedFolders;
            m_ExcludedFiles = excludedFiles;
        }

        public bool IsExcluded(ResourceItem item)
        {
            return PatternMatcher.HasPath(m_ExcludedFolders, item.RelativePath)
                || ((item.Attributes & FileAttributes.Directory) != FileAttributes.Directory && PatternMatcher.StrictMatchPattern(m_ExcludedFiles, item.Name));
        }
    }
}
