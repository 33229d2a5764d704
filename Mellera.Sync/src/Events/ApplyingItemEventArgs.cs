using System;
using Microsoft.Synchronization.Files;
using Mellera.Sync.Enumerators;

namespace Mellera.Sync.Events
{
    /// <summary>
    /// A change about to be applied, by the local provider (a download) or by the remote
    /// provider (an upload). Paths are relative to the sync folder; setting SkipChange leaves the
    /// change out.
    /// </summary>
    public class ApplyingItemEventArgs : EventArgs
    {
        public ApplyingItemEventArgs(ApplyingChangeEventArgs e)
            : this(AppliedItemEventArgs.ToItemChangeType(e.ChangeType), e.CurrentFileData?.RelativePath, e.NewFileData?.RelativePath,
                  e.CurrentFileData?.Size ?? 0, e.NewFileData?.Size ?? 0)
        {
            Provider = Constants.LOCAL_PROVIDER;
            SkipChange = e.SkipChange;
        }

        public ApplyingItemEventArgs(ItemChangeType itemChangeType, string currentPath, string newPath, long currentFileSize, long newFileSize)
        {
            ItemChangeType = itemChangeType;
            CurrentPath = currentPath;
            NewPath = newPath;
            CurrentFileSize = currentFileSize;
            NewFileSize = newFileSize;
            Provider = Constants.REMOTE_PROVIDER;
        }

        public ItemChangeType ItemChangeType { get; }
        public string CurrentPath { get; }
        public string NewPath { get; }
        public long CurrentFileSize { get; }
        public long NewFileSize { get; }
        public bool SkipChange { get; set; }
        public string Provider { get; }
    }
}
