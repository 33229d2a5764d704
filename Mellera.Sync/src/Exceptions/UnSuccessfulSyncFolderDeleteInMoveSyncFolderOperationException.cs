using System;

namespace Mellera.Sync.Exceptions
{
    /// <summary>
    /// A sync folder was copied to its new place, but the old folder could not be deleted.
    /// </summary>
    [Serializable]
    public class UnSuccessfulSyncFolderDeleteInMoveSyncFolderOperationException : Exception
    {
        public UnSuccessfulSyncFolderDeleteInMoveSyncFolderOperationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
