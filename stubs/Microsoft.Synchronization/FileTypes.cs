// Stand-in for the data and event types of Microsoft.Synchronization.Files (Microsoft Sync Framework
// 2.1) that the sync engine and its remote provider use: FileData, IFileDataRetriever, the scope
// filter, the options and the FileSyncProvider events. SkipReason.PathTooLong is not in the
// framework's enum: the sync engine names it for paths over the Windows limit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Synchronization.Files
{
    public class FileData
    {
        public FileData(string relativePath, FileAttributes attributes, DateTime creationTime, DateTime lastAccessTime, DateTime lastWriteTime, long fileSize)
        {
            RelativePath = relativePath;
            Name = relativePath.Split('\\', '/').Last();
            Attributes = attributes;
            CreationTime = creationTime;
            LastAccessTime = lastAccessTime;
            LastWriteTime = lastWriteTime;
            Size = fileSize;
        }

        public string Name { get; }
        public string RelativePath { get; }
        public FileAttributes Attributes { get; }
        public bool IsDirectory
        {
            get { return (Attributes & FileAttributes.Directory) == FileAttributes.Directory; }
        }
        public DateTime CreationTime { get; }
        public DateTime LastAccessTime { get; }
        public DateTime LastWriteTime { get; }
        public long Size { get; }
    }

    /// <summary>Change data of a file or folder: its FileData and, for a file, its content.</summary>
    public interface IFileDataRetriever
    {
        FileData FileData { get; }
        Stream FileStream { get; }
    }

    [Flags]
    public enum FileSyncOptions
    {
        /// <summary>
        /// This stub defines only None; the framework's FileSyncOptions also has flags such as
        /// ExplicitDetectChanges, RecycleDeletedFiles and CompareFileStreams.
        /// </summary>
        None = 0
    }

    /// <summary>
    /// File names are matched with * and ? wildcards, folders by their path relative to the root;
    /// includes, when given, admit only the file names that match them.
    /// </summary>
    public class FileSyncScopeFilter
    {
        private readonly List<string> m_FileNameExcludes;
        private readonly List<string> m_SubdirectoryExcludes;
        private readonly FileAttributes m_AttributeExcludeMask;
        private readonly List<string> m_FileNameIncludes;

        /// <summary>
        /// The framework's filter is built empty and filled through its FileNameExcludes,
        /// SubdirectoryExcludes, AttributeExcludeMask and FileNameIncludes properties, whereas this
        /// stub takes all four at construction and exposes no way to change them afterwards.
        /// </summary>
        public FileSyncScopeFilter(IEnumerable<string> fileNameExcludes, IEnumerable<string> subdirectoryExcludes, FileAttributes attributeExcludeMask, IEnumerable<string> fileNameIncludes)
        {
            m_FileNameExcludes = (fileNameExcludes ?? new string[0]).ToList();
            m_SubdirectoryExcludes = (subdirectoryExcludes ?? new string[0]).Select(p => p.Replace('/', '\\').Trim('\\')).ToList();
            m_AttributeExcludeMask = attributeExcludeMask;
            m_FileNameIncludes = (fileNameIncludes ?? new string[0]).ToList();
        }

        internal bool Excludes(string relativePath, bool isDirectory, FileAttributes attributes)
        {
            if ((attributes & m_AttributeExcludeMask) != 0)
                return true;
            if (isDirectory)
                return m_SubdirectoryExcludes.Any(p => string.Equals(p, relativePath, StringComparison.OrdinalIgnoreCase));
            var name = relativePath.Split('\\').Last();
            return m_FileNameExcludes.Any(p => Matches(p, name)) || (m_FileNameIncludes.Count > 0 && !m_FileNameIncludes.Any(p => Matches(p, name)));
        }

        private static bool Matches(string pattern, string name)
        {
            var regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(name, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }

    public enum ChangeType
    {
        Create,
        Delete,
        Update,
        Rename
    }

    public enum SkipReason
    {
        ApplicationRequest,
        ReadError,
        WriteError,
        PathTooLong
    }

    public class ApplyingChangeEventArgs : EventArgs
    {
        public ApplyingChangeEventArgs(ChangeType changeType, FileData currentFileData, FileData newFileData)
        {
            ChangeType = changeType;
            CurrentFileData = currentFileData;
            NewFileData = newFileData;
        }

        public ChangeType ChangeType { get; }
        public FileData CurrentFileData { get; }
        public FileData NewFileData { get; }
        public bool SkipChange { get; set; }
    }

    public class AppliedChangeEventArgs : EventArgs
    {
        public AppliedChangeEventArgs(ChangeType changeType, string oldFilePath, string newFilePath)
        {
            ChangeType = changeType;
            OldFilePath = oldFilePath;
            NewFilePath = newFilePath;
        }

        public ChangeType ChangeType { get; }
        public string OldFilePath { get; }
        public string NewFilePath { get; }
    }

    public class SkippedChangeEventArgs : EventArgs
    {
        public SkippedChangeEventArgs(ChangeType changeType, string currentFilePath, string newFilePath, SkipReason skipReason, Exception exception)
        {
            ChangeType = changeType;
            CurrentFilePath = currentFilePath;
            NewFilePath = newFilePath;
            SkipReason = skipReason;
            Exception = exception;
        }

        public ChangeType ChangeType { get; }
        public string CurrentFilePath { get; }
        public string NewFilePath { get; }
        public SkipReason SkipReason { get; }
        public Exception Exception { get; }
    }

    public class SkippedFileDetectEventArgs : EventArgs
    {
        public SkippedFileDetectEventArgs(string filePath, SkipReason skipReason, Exception exception)
        {
            FilePath = filePath;
            SkipReason = skipReason;
            Exception = exception;
        }

        public string FilePath { get; }
        public SkipReason SkipReason { get; }
        public Exception Exception { get; }
    }

    public class DetectingChangesEventArgs : EventArgs
    {
        public DetectingChangesEventArgs(string directoryPath)
        {
            DirectoryPath = directoryPath;
        }

        public string DirectoryPath { get; }
    }
}
