/*
 * Translates in both directions between a flat list of excluded folder path strings and a tree of
 * ExcludeFolder check-box items. From tree to strings, the first Convert walks the tree and emits
 * the FullName of each unchecked item. It descends only into items that are not unchecked, so one
 * unchecked folder stands for its whole subtree. From strings to tree, the second Convert groups
 * the directory list by ParentId and finds the directory whose ParentId is Guid.Empty. It then
 * builds items recursively from that root's children, marking an item unchecked when its FullName
 * equals an excluded path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mellera.Api4.Wrapper.Entities;
using Mellera.Sync.UI.Models;

namespace Mellera.Sync.UI.Assemblers
{
    internal static class ExcludeFolderAssembler
    {
        /// <summary>
        /// Depth-first, in tree order. Any IsChecked value other than false takes the recursive
        /// branch. Example: a checked A with children B (unchecked) and C (checked, no children)
        /// yields only B's FullName.
        /// </summary>
        internal static IEnumerable<string> Convert(IEnumerable<ExcludeFolder> excludedFolders)
        {
            var excludedFolderList = new List<string>();
            foreach (var excludeFolder in excludedFolders)
            {
                if (excludeFolder.IsChecked == false)
                {
                    excludedFolderList.Add(excludeFolder.FullName);
                }
                else
                {
                    excludedFolderList.AddRange(Convert(excludeFolder.ExcludedFolders));
                }
            }
            return excludedFolderList;
        }

        /// <summary>
        /// Returns an empty list when no directory has ParentId Guid.Empty; if several do, the
        /// first in Dirs order is used. The root item itself is not returned, only its descendants.
        /// </summary>
        internal static IEnumerable<ExcludeFolder> Convert(Root folderStructure, IEnumerable<string> excludedFolders)
        {
            IEnumerable<ExcludeFolder> folders = new List<ExcludeFolder>();

            // Built once so each level finds its children by key instead of rescanning Dirs.
            var dirDic = GetDirectoryDictionary(folderStructure.Dirs);
            var root = folderStructure.Dirs.FirstOrDefault(d => d.ParentId == Guid.Empty);
            if (root != null)
            {
                folders = GetRemoteItemFromDirectoryId(root.Id, dirDic, excludedFolders);
            }
            return folders;
        }

        /// <summary>
        /// Keys are parent ids and values are children in input order; a directory with no children
        /// gets no key, which ends the recursion there.
        /// </summary>
        private static Dictionary<Guid, List<ResourceDir>> GetDirectoryDictionary(IEnumerable<ResourceDir> folders)
        {
            var directoryDic = new Dictionary<Guid, List<ResourceDir>>();

            foreach (var folder in folders)
            {
                var parentId = folder.ParentId;
                if (directoryDic.ContainsKey(parentId))
                {
                    directoryDic[parentId].Add(folder);
                }
                else
                {
                    var child = new List<ResourceDir> {folder};
                    directoryDic.Add(parentId, child);
                }
            }

            return directoryDic;
        }

        /// <summary>
        /// Recursion depth equals tree depth, so the ParentId links in Dirs must form a tree.
        /// </summary>
        private static IEnumerable<ExcludeFolder> GetRemoteItemFromDirectoryId(Guid directoryID, IDictionary<Guid, List<ResourceDir>> directoryDic, IEnumerable<string> excludedFolders, ExcludeFolder parnet =null)
        {
            var folders = new List<ExcludeFolder>();
            List<ResourceDir> childFolders;
            
            if (directoryDic.TryGetValue(directoryID, out childFolders))
            {
                foreach (var folder in childFolders)
                {
                    var id = folder.Id;
                    var name = folder.Name;
                    // Parent is set before the recursive call so the children built next are
                    // linked to this item.
                    var item = new ExcludeFolder {Name = name, Parent = parnet};
                    item.ExcludedFolders = GetRemoteItemFromDirectoryId(id, directoryDic, excludedFolders, item);
                    
                    // Exact, case-sensitive string comparison; an unmatched item keeps the
                    // IsChecked it starts with.
                    if (excludedFolders.Any(e => e.Equals(item.FullName)))
                    {
                        item.IsChecked = false;
                    }
                    // Runs after both the children and this item's own IsChecked are set, so it
                    // sees their final values.
                    item.UpdateCheckedState();

                    folders.Add(item);
                }
            }
            return folders;
        }
    }
}
