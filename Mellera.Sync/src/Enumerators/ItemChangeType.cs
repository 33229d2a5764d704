/*
 * Kinds of outcome recorded for one synchronized item: the four applied changes, a remote
 * conflict, and reasons the item was skipped, each with a fixed explicit value.
 */
namespace Mellera.Sync.Enumerators
{
    public enum ItemChangeType
    {
        Create = 0,
        Delete = 1,
        Update = 2,
        Rename = 3,
        SkippedDuplicateInRemoteMetaDataStore = 5,
        SkippedAccessDenied = 6,
        SkippedFileLockedOnServer = 7,
        SkippedDueToPreviousError = 8,
        SkippedLocalFileLoadError = 9,
        RemoteFileConflict = 10,
        SkippedDueToLocalPathLengthExceeded = 11,
        SkippedDueToInvalidCharacters = 12,
        SkippedDueToMaximumFileSizeExceeded = 13
    }
}
