namespace Mellera.Sync.Messaging.Messages
{
    /// <summary>
    /// Asks the application to open the share dialog for a local path.
    /// </summary>
    public class ShareMessage
    {
        public ShareMessage(string localPath)
        {
            LocalPath = localPath;
        }

        public string LocalPath { get; }
    }
}
