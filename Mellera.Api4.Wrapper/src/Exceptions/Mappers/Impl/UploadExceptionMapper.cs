/*
 * Maps upload failures: Forbidden with exactly "Access Denied" becomes UploadAccessDenied and Not
 * Found becomes UploadNotFound; all else goes to the optional inner mapper, or becomes Unhandled
 * when none was given.
 */
using System.Net;

namespace Mellera.Api4.Wrapper.Exceptions.Mappers.Impl
{
    internal class UploadExceptionMapper : ExceptionMapperBase
    {
        private readonly IExceptionMapper m_InnerMapper;

        public UploadExceptionMapper()
        { }

        public UploadExceptionMapper(IExceptionMapper inner)
        {
            m_InnerMapper = inner;
        }

        public override ApiException HttpStatusCodeToException(HttpStatusCode statusCode, string reasonPhrase)
        {
            string message = GetErrorMessage(statusCode, reasonPhrase);
            switch (statusCode)
            {
                case HttpStatusCode.Forbidden:
                    // The phrase match is exact and case-sensitive, so "access denied" or a null
                    // reason falls through to the inner mapper.
                    if (reasonPhrase == "Access Denied")
                        return new ApiException(message, StatusCode.UploadAccessDenied);
                    else if (m_InnerMapper == null)
                        return new ApiException(message, StatusCode.Unhandled);
                    else
                        return m_InnerMapper.HttpStatusCodeToException(statusCode, reasonPhrase);

                // Not Found is handled here for any reason phrase and never delegated.
                case HttpStatusCode.NotFound:
                    return new ApiException(message, StatusCode.UploadNotFound);

                default:
                    if (m_InnerMapper == null)
                        return new ApiException(message, StatusCode.Unhandled);
                    else
                        return m_InnerMapper.HttpStatusCodeToException(statusCode, reasonPhrase);
            }
        }
    }
}
