/*
 * Maps identity-service failures on its own, with no inner mapper: Unauthorized, and Bad Request
 * whose reason is "invalid_grant", both become Unauthorized, so callers handle a rejected grant
 * like a 401.
 */
using System.Net;

namespace Mellera.Api4.Wrapper.Exceptions.Mappers.Impl
{
    internal class IdentityExceptionMapper : ExceptionMapperBase
    {
        public override ApiException HttpStatusCodeToException(HttpStatusCode statusCode, string reasonPhrase)
        {
            string message = GetErrorMessage(statusCode, reasonPhrase);
            switch (statusCode)
            {
                case HttpStatusCode.Unauthorized:
                    return new ApiException(message, StatusCode.Unauthorized);

                // The reason is "invalid_grant" when UserInfoResponseToException passes a protocol
                // error's code; other Bad Request reasons are Unhandled.
                case HttpStatusCode.BadRequest:
                    if (reasonPhrase == "invalid_grant")
                        return new ApiException(message, StatusCode.Unauthorized);
                    else
                        return new ApiException(message, StatusCode.Unhandled);

                case HttpStatusCode.InternalServerError:
                    return new ApiException(message, StatusCode.InternalServerError);

                // Status 0, passed when no HTTP response exists, becomes ConnectionError.
                case (HttpStatusCode)0:
                    return new ApiException(message, StatusCode.ConnectionError);

                default:
                    return new ApiException(message, StatusCode.Unhandled);
            }
        }
    }
}
