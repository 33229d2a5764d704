using System;
using System.IO;

namespace Mellera.Sync.Helpers
{
    /// <summary>
    /// Holds the file .syncfolder.locker open in the root of a sync folder while it is synced,
    /// so the folder cannot be removed under the engine. The sync leaves the file out.
    /// </summary>
    internal class FolderLocker : IDisposable
    {
        private const string LOCKER_FILE_NAME = ".syncfolder.locker";
        private FileStream m_LockStream;

        public void Lock(string localPath)
        {
            UnLock();
            m_LockStream = new FileStream(Path.Combine(localPath, LOCKER_FILE_NAME), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            File.SetAttributes(m_LockStream.Name, FileAttributes.Hidden);
        }

        public void UnLock()
        {
            m_LockStream?.Dispose();
            m_LockStream = null;
        }

        public void Dispose()
        {
            UnLock();
        }
    }
}
