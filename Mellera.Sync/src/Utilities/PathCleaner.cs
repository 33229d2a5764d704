using System.Text;

namespace Mellera.Sync.Utilities
{
    public static class PathCleaner
    {
        /// <summary>
        /// The form in which relative paths are compared: backslash separators without leading or
        /// trailing ones, Unicode form C and lower case, as Windows names match without regard to
        /// case. For example "/Docs/Report.TXT" gives "docs\report.txt".
        /// </summary>
        public static string FixPath(string relativePath)
        {
            if (relativePath == null)
            {
                return null;
            }
            return relativePath.Replace('/', '\\').Trim('\\').Normalize(NormalizationForm.FormC).ToLowerInvariant();
        }
    }
}
