// Stand-in for FileSyncProvider (Microsoft.Synchronization.Files, Microsoft Sync Framework 2.1). It
// scans its root against its metadata file (relative path, folder or file, size and write time per
// item) to find creates, updates, renames and deletes, hands out its changes through
// IFileDataRetriever, and as destination writes, moves and deletes files and folders under its root.
// Relative paths use '\' as on Windows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Synchronization.MetadataStorage;

namespace Microsoft.Synchronization.Files
{
    public class FileSyncProvider : SyncProvider, IDisposable
    {
        private const uint PathField = 1;
        private const uint DirectoryField = 2;
        private const uint SizeField = 3;
        private const uint WriteTimeField = 4;
        /// <summary>The Windows path limit: full paths of this length or longer are skipped.</summary>
        private const int MaxPath = 260;

        private readonly Guid m_ReplicaId;
        private readonly string m_Root;
        private readonly FileSyncScopeFilter m_Filter;
        private readonly string m_MetadataPath;
        private readonly string m_TempDirectory;

        public event EventHandler<ApplyingChangeEventArgs> ApplyingChange;
        public event EventHandler<AppliedChangeEventArgs> AppliedChange;
        public event EventHandler<SkippedChangeEventArgs> SkippedChange;
        public event EventHandler<DetectingChangesEventArgs> DetectingChanges;
        public event EventHandler<SkippedFileDetectEventArgs> SkippedFileDetect;

        /// <summary>
        /// fileSyncOptions and pathToSaveConflictLoserFiles are ignored in this stub, unlike Sync
        /// Framework's FileSyncProvider. Here, deleted files and folders are always removed
        /// outright, and changes are always detected at the start of each session. The real
        /// provider follows those options: RecycleDeletedFiles sends deletes to the recycle bin,
        /// ExplicitDetectChanges leaves detection to an explicit DetectChanges call, and losing
        /// files of a conflict can be kept in the given folder.
        /// </summary>
        public FileSyncProvider(Guid replicaId, string rootDirectoryPath, FileSyncScopeFilter scopeFilter, FileSyncOptions fileSyncOptions,
            string metadataDirectoryPath, string metadataFileName, string tempDirectoryPath, string pathToSaveConflictLoserFiles)
        {
            m_ReplicaId = replicaId;
            m_Root = Path.GetFullPath(rootDirectoryPath);
            m_Filter = scopeFilter ?? new FileSyncScopeFilter(null, null, 0, null);
            m_MetadataPath = Path.Combine(metadataDirectoryPath, metadataFileName);
            m_TempDirectory = tempDirectoryPath ?? Path.GetTempPath();
        }

        internal override void BeginSync()
        {
            Metadata = File.Exists(m_MetadataPath) ? (MetadataStore)SqlMetadataStore.OpenStore(m_MetadataPath) : SqlMetadataStore.CreateStore(m_MetadataPath);
            Metadata.Attach(m_ReplicaId, 0);
            DetectChanges();
            ReportProgress(SessionProgressStage.ChangeDetection, 1, 1);
        }

        internal override void EndSync(bool completed)
        {
            Metadata.Save();
        }

        private void DetectChanges()
        {
            var found = new List<KeyValuePair<string, FileSystemInfo>>();
            var unread = new List<string>();
            Scan(m_Root, string.Empty, found, unread);

            var known = new Dictionary<string, StoredItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in Metadata.Items.Values.Where(i => !i.Deleted))
                known[item[PathField]] = item;
            var created = new List<StoredItem>();
            int order = 0;
            foreach (var entry in found)
            {
                if (known.TryGetValue(entry.Key, out var item) && (item[DirectoryField] == "1") == entry.Value is DirectoryInfo)
                {
                    known.Remove(entry.Key);
                    item.Order = order++;
                    item.Pending |= Record(item, entry.Key, entry.Value);
                }
                else
                {
                    item = new StoredItem { Id = Guid.NewGuid(), Pending = true, Order = order++ };
                    Record(item, entry.Key, entry.Value);
                    created.Add(item);
                }
            }

            // What could not be read keeps its metadata; a file gone from one path and found under
            // another with the same size and write time was moved.
            var vanished = known.Values.Where(i => !unread.Any(p => IsUnder(i[PathField], p))).ToList();
            Func<StoredItem, string> version = i => i[DirectoryField] + "|" + i[SizeField] + "|" + i[WriteTimeField];
            foreach (var item in vanished.Where(i => i[DirectoryField] == "0").ToList())
            {
                var moved = created.Where(i => version(i) == version(item)).ToList();
                if (moved.Count == 1 && vanished.Count(i => version(i) == version(item)) == 1)
                {
                    item[PathField] = moved[0][PathField];
                    item.Order = moved[0].Order;
                    item.Pending = true;
                    created.Remove(moved[0]);
                    vanished.Remove(item);
                }
            }
            foreach (var item in created)
                Metadata.Items.Add(item.Id, item);
            foreach (var item in vanished)
            {
                item.Deleted = true;
                item.Pending = true;
            }
        }

        private void Scan(string directory, string relativeDirectory, List<KeyValuePair<string, FileSystemInfo>> found, List<string> unread)
        {
            DetectingChanges?.Invoke(this, new DetectingChangesEventArgs(directory));
            FileSystemInfo[] entries;
            try
            {
                entries = new DirectoryInfo(directory).GetFileSystemInfos();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                unread.Add(relativeDirectory);
                SkippedFileDetect?.Invoke(this, new SkippedFileDetectEventArgs(relativeDirectory, SkipReason.ReadError, e));
                return;
            }
            foreach (var entry in entries.OrderBy(e => e.Name, StringComparer.Ordinal))
            {
                var relativePath = relativeDirectory.Length == 0 ? entry.Name : relativeDirectory + "\\" + entry.Name;
                var isDirectory = entry is DirectoryInfo;
                if (m_Filter.Excludes(relativePath, isDirectory, entry.Attributes))
                    continue;
                if (entry.FullName.Length >= MaxPath)
                {
                    unread.Add(relativePath);
                    SkippedFileDetect?.Invoke(this, new SkippedFileDetectEventArgs(relativePath, SkipReason.PathTooLong, null));
                    continue;
                }
                found.Add(new KeyValuePair<string, FileSystemInfo>(relativePath, entry));
                if (isDirectory)
                    Scan(entry.FullName, relativePath, found, unread);
            }
        }

        /// <summary>Stores the entry's path and version in the item; true when they differ from what it held.</summary>
        private static bool Record(StoredItem item, string relativePath, FileSystemInfo info)
        {
            var isDirectory = info is DirectoryInfo;
            var size = isDirectory ? "0" : ((FileInfo)info).Length.ToString(CultureInfo.InvariantCulture);
            var time = isDirectory ? "0" : info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            var changed = item[PathField] != relativePath || item[SizeField] != size || item[WriteTimeField] != time;
            item[PathField] = relativePath;
            item[DirectoryField] = isDirectory ? "1" : "0";
            item[SizeField] = size;
            item[WriteTimeField] = time;
            return changed;
        }

        internal override void Refresh(StoredItem item)
        {
            if (item.Deleted)
                return;
            var info = Info(item[PathField], item[DirectoryField] == "1");
            if (!info.Exists)
                item.Deleted = true;
            if (!info.Exists || Record(item, item[PathField], info))
                item.Pending = true;
        }

        internal override StoredItem FindCollision(object changeData)
        {
            var fileData = (changeData as IFileDataRetriever)?.FileData;
            if (fileData == null)
                return null;
            var path = Normalize(fileData.RelativePath);
            var item = Metadata.Items.Values.FirstOrDefault(i => !i.Deleted && string.Equals(i[PathField], path, StringComparison.OrdinalIgnoreCase));
            var info = Info(path, Directory.Exists(FullPath(path)));
            if (item == null && info.Exists)
            {
                // Made after the scan: it is taken in now so that it is not overwritten unseen.
                item = new StoredItem { Id = Guid.NewGuid(), Pending = true, Order = Metadata.Items.Count };
                Record(item, path, info);
                Metadata.Items.Add(item.Id, item);
            }
            return item;
        }

        internal override bool SameContent(StoredItem item, object changeData)
        {
            var fileData = (changeData as IFileDataRetriever)?.FileData;
            if (fileData == null || fileData.IsDirectory != (item[DirectoryField] == "1"))
                return false;
            return fileData.IsDirectory || (fileData.Size.ToString(CultureInfo.InvariantCulture) == item[SizeField]
                && Math.Abs(fileData.LastWriteTime.ToUniversalTime().Ticks - long.Parse(item[WriteTimeField], CultureInfo.InvariantCulture)) < TimeSpan.TicksPerSecond);
        }

        internal override bool TryLoadChange(StoredItem item, out object changeData)
        {
            var info = Info(item[PathField], item[DirectoryField] == "1");
            changeData = info.Exists ? new LocalFileRetriever(ToFileData(item), info.FullName) : null;
            return info.Exists;
        }

        internal override object GetChangeData(StoredItem item)
        {
            return new LocalFileRetriever(ToFileData(item), FullPath(item[PathField]));
        }

        internal override bool Apply(StoredItem current, Guid id, bool deleted, object changeData)
        {
            var incoming = (changeData as IFileDataRetriever)?.FileData;
            var currentPath = current == null || current.Deleted ? null : current[PathField];
            var newPath = incoming == null ? null : Normalize(incoming.RelativePath);
            var type = deleted ? ChangeType.Delete : currentPath == null ? ChangeType.Create
                : currentPath == newPath ? ChangeType.Update : ChangeType.Rename;
            if (type == ChangeType.Update && SameContent(current, changeData))
            {
                Recorded(current, id, newPath);
                return true;
            }

            var applying = new ApplyingChangeEventArgs(type, currentPath == null ? null : ToFileData(current), incoming == null ? null
                : new FileData(newPath, incoming.Attributes, incoming.CreationTime, incoming.LastAccessTime, incoming.LastWriteTime, incoming.Size));
            ApplyingChange?.Invoke(this, applying);
            if (applying.SkipChange)
            {
                SkippedChange?.Invoke(this, new SkippedChangeEventArgs(type, currentPath, newPath, SkipReason.ApplicationRequest, null));
                return false;
            }
            var target = FullPath(deleted ? currentPath : newPath);
            if (target.Length >= MaxPath)
            {
                SkippedChange?.Invoke(this, new SkippedChangeEventArgs(type, currentPath, newPath, SkipReason.PathTooLong, null));
                return false;
            }
            try
            {
                if (deleted && !Delete(current))
                {
                    // The folder still holds items of this replica: it stays and goes back.
                    current.Pending = true;
                    return true;
                }
                if (!deleted)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (type == ChangeType.Rename)
                        Move(current, currentPath, newPath);
                    if (incoming.IsDirectory)
                        Directory.CreateDirectory(target);
                    else if (type != ChangeType.Rename || !SameContent(current, changeData))
                        Write((IFileDataRetriever)changeData, target);
                    if (current == null)
                    {
                        current = new StoredItem { Id = id, Order = Metadata.Items.Count };
                        Metadata.Items.Add(id, current);
                    }
                    Recorded(current, id, newPath);
                }
            }
            catch (Exception e)
            {
                SkippedChange?.Invoke(this, new SkippedChangeEventArgs(type, currentPath, newPath, SkipReason.WriteError, e));
                return false;
            }
            AppliedChange?.Invoke(this, new AppliedChangeEventArgs(type, currentPath, deleted ? null : newPath));
            return true;
        }

        private bool Delete(StoredItem item)
        {
            var path = item[PathField];
            var full = FullPath(path);
            if (item[DirectoryField] == "0")
            {
                if (File.Exists(full))
                    File.Delete(full);
            }
            else if (Metadata.Items.Values.Any(i => !i.Deleted && i != item && IsUnder(i[PathField], path)))
            {
                return false;
            }
            else if (Directory.Exists(full))
            {
                Directory.Delete(full, true);
            }
            Metadata.Items.Remove(item.Id);
            return true;
        }

        private void Move(StoredItem item, string currentPath, string newPath)
        {
            if (item[DirectoryField] == "0")
            {
                File.Move(FullPath(currentPath), FullPath(newPath));
                return;
            }
            Directory.Move(FullPath(currentPath), FullPath(newPath));
            foreach (var child in Metadata.Items.Values.Where(i => !i.Deleted && i != item && IsUnder(i[PathField], currentPath)))
                child[PathField] = newPath + child[PathField].Substring(currentPath.Length);
        }

        private void Write(IFileDataRetriever data, string target)
        {
            var temp = Path.Combine(m_TempDirectory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var input = data.FileStream ?? new MemoryStream())
                using (var output = File.Create(temp))
                {
                    input.CopyTo(output);
                }
                File.Copy(temp, target, true);
            }
            finally
            {
                File.Delete(temp);
            }
            File.SetLastWriteTime(target, data.FileData.LastWriteTime);
        }

        /// <summary>Records the item as it now is on disk, under the other replica's SyncId.</summary>
        private void Recorded(StoredItem item, Guid id, string path)
        {
            if (item.Id != id)
                Metadata.ReKey(item, id);
            item.Deleted = false;
            item.Pending = false;
            Record(item, path, Info(path, Directory.Exists(FullPath(path))));
        }

        private FileData ToFileData(StoredItem item)
        {
            var info = Info(item[PathField], item[DirectoryField] == "1");
            if (info is DirectoryInfo)
                return new FileData(item[PathField], FileAttributes.Directory, info.CreationTime, info.LastAccessTime, info.LastWriteTime, 0);
            if (info.Exists)
                return new FileData(item[PathField], info.Attributes, info.CreationTime, info.LastAccessTime, info.LastWriteTime, ((FileInfo)info).Length);
            var written = new DateTime(long.Parse(item[WriteTimeField], CultureInfo.InvariantCulture), DateTimeKind.Utc).ToLocalTime();
            return new FileData(item[PathField], FileAttributes.Normal, written, written, written, long.Parse(item[SizeField], CultureInfo.InvariantCulture));
        }

        private FileSystemInfo Info(string relativePath, bool isDirectory)
        {
            var full = FullPath(relativePath);
            return isDirectory ? new DirectoryInfo(full) : (FileSystemInfo)new FileInfo(full);
        }

        private string FullPath(string relativePath)
        {
            return Path.Combine(m_Root, relativePath.Replace('\\', Path.DirectorySeparatorChar));
        }

        private static string Normalize(string relativePath)
        {
            return relativePath.Replace('/', '\\').Trim('\\');
        }

        private static bool IsUnder(string path, string folder)
        {
            return folder.Length == 0 || string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase);
        }

        public void Dispose()
        {
            Metadata?.Dispose();
        }

        /// <summary>A file's or folder's data; the file is opened only when its content is read.</summary>
        private sealed class LocalFileRetriever : IFileDataRetriever, IDisposable
        {
            private readonly string m_FullPath;
            private Stream m_Stream;

            public LocalFileRetriever(FileData fileData, string fullPath)
            {
                FileData = fileData;
                m_FullPath = fullPath;
            }

            public FileData FileData { get; }

            public Stream FileStream
            {
                get
                {
                    if (m_Stream == null && !FileData.IsDirectory)
                        m_Stream = new FileStream(m_FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    return m_Stream;
                }
            }

            public void Dispose()
            {
                m_Stream?.Dispose();
            }
        }
    }
}
