/*
 * Maps sync-client failures: Bad Request with "Out Of Licenses" or "Duplicate Client Name" gets
 * its own code, and Not Found becomes InvalidSyncLicense. Everything else, other Bad Request
 * reasons included, goes to the optional inner mapper, or becomes Unhandled without one.
 */
using System.Net;

namespace Mellera.Api4.Wrapper.Exceptions.Mappers.Impl
{
    internal class SyncClientsExceptionMapper : ExceptionMapperBase
    {
        /// <summary>
        /// Null when the parameterless constructor is used.
        /// </summary>
        private readonly IExceptionMapper m_InnerMapper;

        public SyncClientsExceptionMapper()
        { }

        public SyncClientsExceptionMapper(IExceptionMapper inner)
        {
            m_InnerMapper = inner;
        }

        public override ApiException HttpStatusCodeToException(HttpStatusCode statusCode, string reasonPhrase)
        {
            string message = GetErrorMessage(statusCode, reasonPhrase);
            switch (statusCode)
            {
                case HttpStatusCode.BadRequest:
                    switch (reasonPhrase)
                    {
                        case "Out Of Licenses":
                            return new ApiException(message, StatusCode.OutOfSyncLicense);

                        case "Duplicate Client Name":
                            return new ApiException(message, StatusCode.DuplicateSyncClientName);

                        // Example: with a DefaultExceptionMapper inside, Bad Request with "Invalid
                        // Sync License" still ends as InvalidSyncLicense, the same code Not Found
                        // gives here.
                        default:
                            if (m_InnerMapper == null)
                                return new ApiException(message, StatusCode.Unhandled);
                            else
                                return m_InnerMapper.HttpStatusCodeToException(statusCode, reasonPhrase);
                    }
                    
                // Not Found never reaches the inner mapper, whatever the reason phrase.
                case HttpStatusCode.NotFound:
                    return new ApiException(message, StatusCode.InvalidSyncLicense);

                default:
                    if (m_InnerMapper == null)
                        return new ApiException(message, StatusCode.Unhandled);
                    else
                        return m_InnerMapper.HttpStatusCodeToException(statusCode, reasonPhrase);
            }
        }
    }
}
