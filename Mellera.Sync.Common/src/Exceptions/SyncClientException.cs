using System;

namespace Mellera.Sync.Common.Exceptions
{
    /// <summary>
    /// An error of the client itself; StatusCode tells the dialogs which text to show.
    /// </summary>
    [Serializable]
    public class SyncClientException : Exception
    {
        public StatusCode StatusCode { get; private set; }

        public SyncClientException(string message, StatusCode statusCode, Exception innerException = null) : base(message, innerException)
        {
            StatusCode = statusCode;
        }
    }
}
