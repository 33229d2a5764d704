using System;
using Microsoft.Synchronization.SimpleProviders;

namespace Mellera.Sync.Models
{
    /// <summary>
    /// A server item as the remote provider's metadata last recorded it (the ItemFields of the
    /// item). LastWrite holds the ticks of ResourceItem.Modified exactly, so that RemoteStore can
    /// tell whether the item changed since.
    /// </summary>
    public class CustomMetadata
    {
        public CustomMetadata(ItemFieldDictionary fields)
        {
            Id = (Guid)fields[ItemFields.CUSTOM_FIELD_ID].Value;
            Rid = (Guid)fields[ItemFields.CUSTOM_FIELD_RID].Value;
            RelativePath = (string)fields[ItemFields.CUSTOM_FIELD_PATH].Value;
            LastWrite = new DateTime((long)(ulong)fields[ItemFields.CUSTOM_FIELD_TIMESTAMP].Value);
            Size = (long)(ulong)fields[ItemFields.CUSTOM_FIELD_FILESIZE].Value;
        }

        public Guid Id { get; }
        public Guid Rid { get; }
        public string RelativePath { get; }
        public DateTime LastWrite { get; }
        public long Size { get; }
    }
}
