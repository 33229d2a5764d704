/*
 * Turns a failed HTTP status from the backup-client endpoints into an ApiException with a
 * backup-specific StatusCode. Two exact 400 reason phrases and every 404 get their own codes. Any
 * other status is handed to an optional inner mapper, or becomes StatusCode.Unhandled when there
 * is none. The message always comes from the inherited GetErrorMessage, whatever code is chosen.
 */
using System.Net;
using System.Net.Http;

namespace Mellera.Api4.Wrapper.Exceptions.Mappers.Impl
{
    class BackupClientsExceptionMapper : ExceptionMapperBase
    {
        /// <summary>
        /// Null when the parameterless constructor is used. Every fallback branch below then
        /// produces an Unhandled exception instead of delegating.
        /// </summary>
        private readonly IExceptionMapper m_InnerMapper;

        public BackupClientsExceptionMapper()
        {
        }

        public BackupClientsExceptionMapper(IExceptionMapper inner)
        {
            this.m_InnerMapper = inner;
        }

        public override ApiException HttpStatusCodeToException(HttpStatusCode statusCode, string reasonPhrase)
        {
            var message = GetErrorMessage(statusCode, reasonPhrase);

            switch (statusCode)
            {
                case HttpStatusCode.BadRequest:
                    // The match is exact and case-sensitive, so "out of licenses" falls through to
                    // the default branch.
                    switch (reasonPhrase)
                    {
                        case "Out Of Licenses":
                            return new ApiException(message, StatusCode.OutOfBackupLicense);
                        case "Duplicate Client Name":
                            return new ApiException(message, StatusCode.DuplicateBackupClientName);
                        default:
                            return m_InnerMapper == null ? new ApiException(message, StatusCode.Unhandled) : m_InnerMapper.HttpStatusCodeToException(statusCode, reasonPhrase);
                    }
                // Every 404 becomes InvalidBackupLicense, whatever its reason phrase, and the
                // inner mapper never sees it.
                case HttpStatusCode.NotFound:
                    return new ApiException(message, StatusCode.InvalidBackupLicense);
                default:
                    return m_InnerMapper == null ? new ApiException(message, StatusCode.Unhandled) : m_InnerMapper.HttpStatusCodeToException(statusCode, reasonPhrase);
            }
        }
    }
}
