/*
 * States of a sync run, from idle through transfer direction to cancellation.
 */
namespace Mellera.Sync.Enumerators
{
    public enum SyncState
    {
        Ready,
        Uploading,
        Downloading,
        UploadingAndDownloading,
        Canceling,
        Canceled
    }
}
