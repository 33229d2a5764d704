/*
 * Maps file-operation failures: Not Found to FileNotFound, Conflict to FileConflict, and Forbidden
 * with exactly "Access Denied" to FileAccessDenied. Any other case goes to the optional inner
 * mapper, or becomes Unhandled when there is none.
 */
using System.Net;

namespace Mellera.Api4.Wrapper.Exceptions.Mappers.Impl
{
    internal class FilesExceptionMapper : ExceptionMapperBase
    {
        /// <summary>
        /// Null when built with the parameterless constructor.
        /// </summary>
        private readonly IExceptionMapper m_InnerMapper;

        public FilesExceptionMapper()
        { }

        public FilesExceptionMapper(IExceptionMapper inner)
        {
            m_InnerMapper = inner;
        }

        public override ApiException HttpStatusCodeToException(HttpStatusCode statusCode, string reasonPhrase)
        {
            string message = GetErrorMessage(statusCode, reasonPhrase);
            switch (statusCode)
            {
                case HttpStatusCode.NotFound:
                    return new ApiException(message, StatusCode.FileNotFound);

                case HttpStatusCode.Conflict:
                    return new ApiException(message, StatusCode.FileConflict);

                // Other Forbidden phrases pass through so an inner mapper can still tell them
                // apart; with a DefaultExceptionMapper inside, Forbidden with "Account Locked"
                // yields AccountLocked.
                case HttpStatusCode.Forbidden:
                    if (reasonPhrase == "Access Denied")
                        return new ApiException(message, StatusCode.FileAccessDenied);
                    else if (m_InnerMapper == null)
                        return new ApiException(message, StatusCode.Unhandled);
                    else
                        return m_InnerMapper.HttpStatusCodeToException(statusCode, reasonPhrase);

                default:
                    if (m_InnerMapper == null)
                        return new ApiException(message, StatusCode.Unhandled);
                    else 
                        return m_InnerMapper.HttpStatusCodeToException(statusCode, reasonPhrase);
            }
        }
    }
}
