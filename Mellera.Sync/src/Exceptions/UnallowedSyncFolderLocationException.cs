using System;

namespace Mellera.Sync.Exceptions
{
    /// <summary>
    /// A sync folder cannot be placed at the path asked for.
    /// </summary>
    [Serializable]
    public class UnallowedSyncFolderLocationException : Exception
    {
        public UnallowedSyncFolderLocationException(string message)
            : base(message)
        {
        }
    }
}
