using System;
using Microsoft.Synchronization.Files;
using Mellera.Sync.Enumerators;

namespace Mellera.Sync.Events
{
    /// <summary>
    /// A change applied, or skipped (the Skipped* types), by the local provider (Provider
    /// "Local") or the remote provider (Provider "Remote"). Paths are relative to the sync folder.
    /// </summary>
    public class AppliedItemEventArgs : EventArgs
    {
        public AppliedItemEventArgs(AppliedChangeEventArgs e)
            : this(ToItemChangeType(e.ChangeType), e.OldFilePath, e.NewFilePath)
        {
            Provider = Constants.LOCAL_PROVIDER;
        }

        public AppliedItemEventArgs(ItemChangeType itemChangeType, string currentPath, string newPath)
        {
            ItemChangeType = itemChangeType;
            CurrentPath = currentPath;
            NewPath = newPath;
            Provider = Constants.REMOTE_PROVIDER;
        }

        public ItemChangeType ItemChangeType { get; }
        public string CurrentPath { get; }
        public string NewPath { get; }
        public string Provider { get; }

        internal static ItemChangeType ToItemChangeType(ChangeType changeType)
        {
            switch (changeType)
            {
                case ChangeType.Create:
                    return ItemChangeType.Create;
                case ChangeType.Delete:
                    return ItemChangeType.Delete;
                case ChangeType.Rename:
                    return ItemChangeType.Rename;
                default:
                    return ItemChangeType.Update;
            }
        }
    }
}
