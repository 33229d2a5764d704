using System;
using System.Diagnostics;
using System.Threading;

namespace Mellera.Sync.Utilities
{
    /// <summary>
    /// A bandwidth cap shared by all transfers of one direction. The transfer streams call
    /// Throttle for every block they move; it waits as long as the cap asks.
    /// </summary>
    public abstract class Throttling
    {
        private readonly object m_Lock = new object();
        private readonly Stopwatch m_Window = Stopwatch.StartNew();
        private long m_BytesInWindow;

        /// <summary>
        /// Bytes per second; 0 or less means no limit.
        /// </summary>
        public int MaxTransferSpeed { get; set; }

        public void Throttle(int bytes)
        {
            lock (m_Lock)
            {
                var maxTransferSpeed = MaxTransferSpeed;
                if (maxTransferSpeed <= 0)
                {
                    return;
                }
                // A new window starts after a second in which the budget was not used up.
                if (m_Window.ElapsedMilliseconds > 1000 + m_BytesInWindow * 1000 / maxTransferSpeed)
                {
                    m_Window.Restart();
                    m_BytesInWindow = 0;
                }
                m_BytesInWindow += bytes;
                var wait = m_BytesInWindow * 1000 / maxTransferSpeed - m_Window.ElapsedMilliseconds;
                if (wait > 0)
                {
                    Thread.Sleep(TimeSpan.FromMilliseconds(wait));
                }
            }
        }
    }

    public sealed class UploadThrottling : Throttling
    {
        public static UploadThrottling Instance { get; } = new UploadThrottling();

        private UploadThrottling()
        {
        }
    }

    public sealed class DownloadThrottling : Throttling
    {
        public static DownloadThrottling Instance { get; } = new DownloadThrottling();

        private DownloadThrottling()
        {
        }
    }
}
