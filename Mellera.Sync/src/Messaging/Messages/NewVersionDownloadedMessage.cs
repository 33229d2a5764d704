/*
 * Carries the installation file's path to subscribers of OnNewVersionDownloaded.
 */
namespace Mellera.Sync.Messaging.Messages
{
    public class NewVersionDownloadedMessage
    {
        public NewVersionDownloadedMessage(string installationFilePath)
        {
            InstallationFilePath = installationFilePath;
        }

        public string InstallationFilePath { get; }
    }
}
