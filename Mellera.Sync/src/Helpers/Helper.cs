using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using log4net;

namespace Mellera.Sync.Helpers
{
    internal static class Helper
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static bool FileOrDirectoryExists(string path)
        {
            return File.Exists(path) || Directory.Exists(path);
        }

        /// <summary>
        /// Runs the action; when it throws, waits delayMs and tries again, up to retries more
        /// times. The last failure is thrown.
        /// </summary>
        public static async Task RetryAction(Action action, int retries, int delayMs, string Name = null)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception e) when (attempt < retries)
                {
                    logger.Warn(string.Format("{0} failed, retrying in {1} ms", Name ?? "Action", delayMs), e);
                }
                await Task.Delay(delayMs);
            }
        }
    }
}
