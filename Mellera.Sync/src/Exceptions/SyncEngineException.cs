using System;

namespace Mellera.Sync.Exceptions
{
    /// <summary>
    /// The error the sync engine reports to the application; StatusCode tells what went wrong.
    /// </summary>
    [Serializable]
    public class SyncEngineException : Exception
    {
        public SyncEngineException(StatusCode statusCode, string message)
            : this(statusCode, message, null)
        {
        }

        public SyncEngineException(StatusCode statusCode, string message, Exception innerException)
            : base(message, innerException)
        {
            StatusCode = statusCode;
        }

        public StatusCode StatusCode { get; }
    }
}
