namespace Mellera.Sync.Common.Entities
{
    /// <summary>
    /// Implicit values; new members should be added at the end so existing numbers do not shift.
    /// </summary>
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
        InvalidCharacters
    }
}
