using System;
using System.IO;

namespace Mellera.Sync.Models
{
    /// <summary>
    /// A file or folder of the server tree, with its path relative to the sync root. Id stays the
    /// same when the item is renamed or moved (the file id for files, the Md5 stamp for folders); Rid
    /// is the id that server calls take.
    /// </summary>
    public class ResourceItem
    {
        public ResourceItem(Guid id, Guid rid, string relativePath, string name, DateTime created, DateTime modified,
            DateTime accessed, FileAttributes attributes, long size)
        {
            Id = id;
            Rid = rid;
            RelativePath = relativePath;
            Name = name;
            Created = created;
            Modified = modified;
            Accessed = accessed;
            Attributes = attributes;
            Size = size;
        }

        public Guid Id { get; }
        public Guid Rid { get; }
        public string RelativePath { get; }
        public string Name { get; }
        public DateTime Created { get; }
        public DateTime Modified { get; }
        public DateTime Accessed { get; }
        public FileAttributes Attributes { get; }
        public long Size { get; }
    }
}
