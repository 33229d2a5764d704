using System;

namespace Mellera.Api4.Wrapper.Exceptions
{
    /// <summary>
    /// Serializable so the exception can cross serialization boundaries. StatusCode is the
    /// API-level code, not the HTTP status.
    /// </summary>
    [Serializable]
    public class ApiException : Exception
    {
        public StatusCode StatusCode { get; private set; }

        /// <overloads>Constructor of mellera api exception</overloads>
        /// <summary>
        /// Constructor of ApiException
        /// </summary>
        /// <param name="statusCode">The api status code</param>
        public ApiException(StatusCode statusCode) : this(string.Empty, statusCode)
        {
        }

        /// <summary>
        /// Constructor of ApiException
        /// </summary>
        /// <param name="message">Specifies the error message</param>
        /// <param name="statusCode">Specifies the api status code</param>
        public ApiException(string message, StatusCode statusCode) : this(message, statusCode, null)
        {
        }

        /// <summary>
        /// Constructor of mellera api exception
        /// </summary>
        /// <param name="message">Specifies the error message</param>
        /// <param name="statusCode">Specifies the api status code</param>
        /// <param name="innerException">Specifies the exception that is thrown</param>
        public ApiException(string message, StatusCode statusCode, Exception innerException) : base(message, innerException)
        {
            // The status code is set once here; its private setter means it cannot change
            // afterward.
            StatusCode = statusCode;
        }
    }
}
