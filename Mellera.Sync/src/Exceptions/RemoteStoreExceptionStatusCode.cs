/*
 * Status codes for remote store failures; a duplicate in the metadata store is the only case.
 */
namespace Mellera.Sync.Exceptions
{
    public enum RemoteStoreExceptionStatusCode
    {
        DuplicateInMetaDataStore = 0
    }
}
