using System.IO;
using Microsoft.Synchronization.Files;

namespace Mellera.Sync.Models
{
    /// <summary>
    /// The change data of a server item for the local provider: its FileData and, for a file, the
    /// stream of its content (null for a folder).
    /// </summary>
    public class FileDataRetriever : IFileDataRetriever
    {
        public FileDataRetriever(Stream fileStream, ResourceItem resourceItem)
        {
            FileStream = fileStream;
            FileData = new FileData(resourceItem.RelativePath, resourceItem.Attributes, resourceItem.Created,
                resourceItem.Accessed, resourceItem.Modified, resourceItem.Size);
        }

        public FileData FileData { get; }
        public Stream FileStream { get; }
    }
}
