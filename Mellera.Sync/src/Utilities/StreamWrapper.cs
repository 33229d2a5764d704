/*
 * Presents a server download as a forward-only, read-only Stream that a consumer pulls in chunks.
 * The first Read fetches the content stream for the stored id from the download service and keeps
 * it in m_Content. Every Read then takes from that stream and passes the count it got to the
 * download throttle. Disposing the wrapper disposes the content stream if one was opened.
 */
using System;
using System.IO;
using System.Threading;
using Mellera.Api4.Wrapper.Services;

namespace Mellera.Sync.Utilities
{
    /// <summary>
    /// The content of a server file as a read-only stream. The download starts at the first read,
    /// is held to DownloadThrottling and stops when the token is cancelled.
    /// </summary>
    public class StreamWrapper : Stream
    {
        private readonly IDownloadService m_DownloadService;
        private readonly Guid m_Rid;
        private readonly CancellationToken m_CancellationToken;
        private Stream m_Content;

        public StreamWrapper(IDownloadService downloadService, Guid rid, CancellationToken cancellationToken)
        {
            m_DownloadService = downloadService;
            m_Rid = rid;
            m_CancellationToken = cancellationToken;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Checked before every read, so a cancel stops the copy between chunks even after the
            // content stream is open.
            m_CancellationToken.ThrowIfCancellationRequested();
            if (m_Content == null)
            {
                // Blocks the calling thread until the service answers. If this throws, m_Content
                // stays null, and a later Read makes the request again.
                m_Content = m_DownloadService.GetFileAsync(m_Rid, m_CancellationToken).GetAwaiter().GetResult();
            }
            var read = m_Content.Read(buffer, offset, count);
            // The throttle is charged with the bytes actually returned, so a read of 0 at the end
            // of the stream adds nothing.
            DownloadThrottling.Instance.Throttle(read);
            return read;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_Content?.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        /// <summary>
        /// The wrapper has no size and reads only forward, so length, position and seeking all
        /// throw.
        /// </summary>
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
