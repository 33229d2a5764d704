// Stand-in for MetadataStore and SqlMetadataStore (Microsoft.Synchronization.MetadataStorage) of
// Microsoft Sync Framework 2.1. The store is one plain binary file instead of a SQL CE database. Per
// item it keeps the SyncId that matches the item across the two replicas, a deletion mark, whether
// the other replica still has to receive the item's latest change, its position in the last
// enumeration, and the provider's own fields (its key and the version last seen).
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Synchronization.MetadataStorage
{
    public abstract class MetadataStore : IDisposable
    {
        private const string Magic = "Microsoft.Synchronization stand-in metadata 1";
        private readonly string m_Path;
        private bool m_Disposed;

        internal Guid ReplicaId;
        internal int ProviderVersion;
        internal readonly Dictionary<Guid, StoredItem> Items = new Dictionary<Guid, StoredItem>();

        internal MetadataStore(string path, bool open)
        {
            m_Path = path;
            if (!open)
            {
                Save();
                return;
            }
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (reader.ReadString() != Magic)
                        throw new InvalidDataException("Unknown metadata format");
                    ReplicaId = new Guid(reader.ReadBytes(16));
                    ProviderVersion = reader.ReadInt32();
                    for (int count = reader.ReadInt32(); count > 0; count--)
                    {
                        var item = new StoredItem { Id = new Guid(reader.ReadBytes(16)), Deleted = reader.ReadBoolean(), Pending = reader.ReadBoolean(), Order = reader.ReadInt32() };
                        for (int fields = reader.ReadInt32(); fields > 0; fields--)
                            item.Fields[reader.ReadUInt32()] = reader.ReadString();
                        Items.Add(item.Id, item);
                    }
                }
            }
            catch (Exception e)
            {
                throw new MetadataStorageEngineException("The metadata store " + path + " cannot be read.", e);
            }
        }

        /// <summary>Writes the whole store; a new file replaces the old one only once it is complete.</summary>
        internal void Save()
        {
            if (m_Disposed)
                throw new ObjectDisposedException(m_Path);
            var temp = m_Path + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_Path)));
                using (var writer = new BinaryWriter(File.Create(temp)))
                {
                    writer.Write(Magic);
                    writer.Write(ReplicaId.ToByteArray());
                    writer.Write(ProviderVersion);
                    writer.Write(Items.Count);
                    foreach (var item in Items.Values)
                    {
                        writer.Write(item.Id.ToByteArray());
                        writer.Write(item.Deleted);
                        writer.Write(item.Pending);
                        writer.Write(item.Order);
                        writer.Write(item.Fields.Count);
                        foreach (var field in item.Fields)
                        {
                            writer.Write(field.Key);
                            writer.Write(field.Value ?? string.Empty);
                        }
                    }
                }
                if (File.Exists(m_Path))
                    File.Delete(m_Path);
                File.Move(temp, m_Path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new MetadataStorageEngineException("The metadata store " + m_Path + " cannot be written.", e);
            }
        }

        /// <summary>Starts the store afresh when it belongs to another replica or provider version.</summary>
        internal void Attach(Guid replicaId, int providerVersion)
        {
            if (ReplicaId != replicaId || ProviderVersion != providerVersion)
            {
                Items.Clear();
                ReplicaId = replicaId;
                ProviderVersion = providerVersion;
            }
        }

        internal StoredItem Find(Guid id)
        {
            Items.TryGetValue(id, out var item);
            return item;
        }

        /// <summary>Marks the item as known to the other replica; a known deletion is forgotten.</summary>
        internal void Clean(StoredItem item)
        {
            if (item.Deleted)
                Items.Remove(item.Id);
            else
                item.Pending = false;
        }

        /// <summary>Gives the item another SyncId, as when two creates turn out to be one item.</summary>
        internal void ReKey(StoredItem item, Guid id)
        {
            Items.Remove(item.Id);
            Items.Remove(id);
            item.Id = id;
            Items.Add(id, item);
        }

        public void Dispose()
        {
            m_Disposed = true;
        }
    }

    public sealed class SqlMetadataStore : MetadataStore
    {
        private SqlMetadataStore(string path, bool open) : base(path, open)
        {
        }

        public static SqlMetadataStore CreateStore(string path)
        {
            return new SqlMetadataStore(path, false);
        }

        public static SqlMetadataStore OpenStore(string path)
        {
            return new SqlMetadataStore(path, true);
        }
    }

    internal class StoredItem
    {
        public Guid Id;
        public bool Deleted;
        public bool Pending;
        public int Order;
        public readonly Dictionary<uint, string> Fields = new Dictionary<uint, string>();

        public string this[uint field]
        {
            get { return Fields.TryGetValue(field, out var value) ? value : null; }
            set { Fields[field] = value; }
        }
    }
}
