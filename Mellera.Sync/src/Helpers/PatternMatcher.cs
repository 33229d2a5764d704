using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mellera.Sync.Utilities;

namespace Mellera.Sync.Helpers
{
    internal static class PatternMatcher
    {
        /// <summary>
        /// True when the relative path is one of the folders or lies beneath one of them.
        /// Separators and letter case do not matter.
        /// </summary>
        public static bool HasPath(IEnumerable<string> excludedFolders, string path)
        {
            var fixedPath = PathCleaner.FixPath(path);
            return excludedFolders != null && excludedFolders.Select(PathCleaner.FixPath)
                .Any(folder => fixedPath == folder || fixedPath.StartsWith(folder + "\\"));
        }

        /// <summary>
        /// True when the file name matches one of the patterns, with Windows wildcards (* any
        /// run of characters, ? one character) and no regard to letter case.
        /// </summary>
        public static bool StrictMatchPattern(IEnumerable<string> patterns, string fileName)
        {
            return patterns != null && patterns.Any(pattern =>
                Regex.IsMatch(fileName, "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline));
        }
    }
}
