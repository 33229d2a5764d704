using System.IO;

namespace Mellera.Sync.Helpers
{
    internal static class FileHelper
    {
        /// <summary>
        /// True when another handle keeps the file from being opened for exclusive use.
        /// </summary>
        public static bool IsFileLocked(string fullPath)
        {
            try
            {
                using (new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return false;
                }
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }
    }
}
