/*
 * Kinds of sync problem, numbered 0 to 12 in declared order, followed by aliases that reuse those
 * numbers. Each alias equals an earlier member, so it adds no new value. For example,
 * DownloadFailedLocked is 6, the same as RemoteProviderLockedOnServer. Because names share values,
 * turning a value into text can give either name.
 */
namespace Mellera.Sync.Common.Entities
{
    public enum SyncEventType
    {
        None,
        LocalProviderReadError,
        LocalProviderFaildToNormalize,
        LocalProviderUnknownError,
        RemoteProviderDuplicateInRemoteMetaDataStore,
        RemoteProviderAccessDenied,
        RemoteProviderLockedOnServer,
        RemoteProviderCouldNotLoadLocalFile,
        RemoteProviderUnknownError,
        ExcludedDueToPolicy_FileSize,
        FileSystemPathLengthExceeded,
        MaximumFileSizeExceeded,
        InvalidCharacters,
        // The names the sync engine records, joined to the members above of the same meaning.
        UploadFailed = LocalProviderUnknownError,
        /// <summary>
        /// This alias and DownloadFailedPathTooLong both equal FileSystemPathLengthExceeded (10),
        /// so upload and download cases cannot be told apart once assigned.
        /// </summary>
        UploadFailedPathTooLong = FileSystemPathLengthExceeded,
        UploadFailedFileSize = ExcludedDueToPolicy_FileSize,
        UploadFailedInvalidCharacters = InvalidCharacters,
        DownloadFailed = RemoteProviderUnknownError,
        DownloadFailedDuplicate = RemoteProviderDuplicateInRemoteMetaDataStore,
        DownloadFailedAccessDenied = RemoteProviderAccessDenied,
        DownloadFailedLocked = RemoteProviderLockedOnServer,
        DownloadFailedWriteFileError = RemoteProviderCouldNotLoadLocalFile,
        DownloadFailedPathTooLong = FileSystemPathLengthExceeded,
        DownloadFailedMaximumFileSizeExceeded = MaximumFileSizeExceeded,
        InvalidPath = LocalProviderFaildToNormalize
    }
}
