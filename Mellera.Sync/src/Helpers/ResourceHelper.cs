/*
 * Flattens a remote listing into ResourceItems, each carrying a relative path built from its chain
 * of parent directories. GetResourceItems indexes directories by id, and GetAncestorName walks
 * parents recursively, caching each resolved directory path in a dictionary shared by the
 * directory and file loops so an ancestor is resolved once. Timestamps are read as UTC and shifted
 * to local time, and the result is sorted by relative path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Sync.Models;

namespace Mellera.Sync.Helpers
{
    internal static class ResourceHelper
    {
        /// <summary>
        /// Relabels the value as UTC whatever its Kind, then converts it to local time.
        /// </summary>
        private static DateTime GetLocalDate(DateTime date)
        {
            return DateTime.SpecifyKind(date, DateTimeKind.Utc).ToLocalTime();
        }

        /// <summary>
        /// Builds the path of directory parentId from directory names and memoizes it in paths. A
        /// Guid.Empty id or a directory with an empty name yields an empty string and stops the
        /// walk, so nothing above an empty-named directory appears. Example: X named Docs whose
        /// parent R has an empty name gives Combine(Combine("", ""), "Docs") = Docs, cached under
        /// X. An id missing from remoteDirs throws KeyNotFoundException.
        /// </summary>
        private static string GetAncestorName(Guid parentId, IDictionary<Guid, ResourceDir> remoteDirs,
            IDictionary<Guid, string> paths)
        {
            var f = string.Empty;

            if (paths.ContainsKey(parentId))
            {
                f = paths[parentId];
            }
            else if (!Equals(parentId, Guid.Empty))
            {
                var p = remoteDirs[parentId];
                var name = p.Name;
                if (!Equals(name, string.Empty))
                {
                    f = System.IO.Path.Combine(f, GetAncestorName(p.ParentId, remoteDirs, paths));
                    f = System.IO.Path.Combine(f, name);
                    paths.Add(parentId, f);
                }
            }
            return f;
        }

        public static IList<ResourceItem> GetResourceItems(Root fileList)
        {
            var resourceList = new List<ResourceItem>();

            var paths = new Dictionary<Guid, string>();

            // ToDictionary throws ArgumentException if two directories share an Id.
            var remoteDirs = fileList.Dirs.ToDictionary(d => d.Id);

            foreach (var dir in fileList.Dirs)
            {
                var parentId = dir.ParentId;

                // Directories without a parent are roots and produce no item.
                if (Equals(parentId, Guid.Empty) == false)
                {
                    // A directory's rid is its Md5, whereas a file uses its Id for both rid and
                    // id.
                    var rid = dir.Md5;
                    var id = dir.Id;
                    var name = dir.Name;
                    var created = GetLocalDate(dir.Created);
                    var modified = GetLocalDate(dir.Modified);
                    var accessed = GetLocalDate(dir.Accessed);
                    // Enum.Parse reads the attribute's string form and throws ArgumentException
                    // for text matching no FileAttributes name or number.
                    var attribute = (System.IO.FileAttributes) Enum.Parse(typeof(System.IO.FileAttributes), dir.Attribute.ToString());
                    attribute = attribute | System.IO.FileAttributes.Directory;
                    var relativePath = System.IO.Path.Combine(GetAncestorName(parentId, remoteDirs, paths), name);
                    var resourceItem = new ResourceItem(rid,
                                                        id,
                                                        relativePath,
                                                        name,
                                                        created,
                                                        modified,
                                                        accessed,
                                                        attribute,
                                                        0);
                    resourceList.Add(resourceItem);
                }
            }

            foreach (var file in fileList.Files)
            {
                var rid = file.Id;
                var id = file.Id;
                var parentId = file.DirectoryId;
                var name = file.Name;
                var created = GetLocalDate(file.Created);
                var modified = GetLocalDate(file.Modified);
                var accessed = GetLocalDate(file.Accessed);
                var fileSize = file.Size;
                var attribute = (System.IO.FileAttributes)Enum.Parse(typeof(System.IO.FileAttributes), file.Attribute.ToString());
                // Files have the Directory flag cleared, just as directories have it forced on.
                attribute = attribute & ~System.IO.FileAttributes.Directory;

                var relativePath = System.IO.Path.Combine(GetAncestorName(parentId, remoteDirs, paths), name);

                var resourceItem = new ResourceItem(rid,
                                                    id,
                                                    relativePath,
                                                    name,
                                                    created,
                                                    modified,
                                                    accessed,
                                                    attribute,
                                                    fileSize);
                resourceList.Add(resourceItem);
            }
            // A folder's path sorts before the longer paths that extend it, so folders come ahead
            // of their contents.
            return resourceList.OrderBy(ri => ri.RelativePath).ToList();
        }
    }
}
