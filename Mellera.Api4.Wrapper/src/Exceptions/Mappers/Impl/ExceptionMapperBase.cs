/*
 * Gives every mapper its shared entry points: the HttpResponseMessage and identity
 * ProtocolResponse overloads each reduce their input to a status and reason and call the abstract
 * HttpStatusCodeToException, so a subclass only decides the mapping.
 */
using System.Net.Http;

namespace Mellera.Api4.Wrapper.Exceptions.Mappers.Impl
{
    internal abstract class ExceptionMapperBase : IExceptionMapper
    {
        public abstract ApiException HttpStatusCodeToException(System.Net.HttpStatusCode statusCode, string reasonPhrase);

        public ApiException HttpResponseMessageToException(HttpResponseMessage response)
        {
            return HttpStatusCodeToException(response.StatusCode, response.ReasonPhrase);
        }

        /// <summary>
        /// A protocol error carries its OAuth error (e.g. "invalid_grant") as the reason; without a
        /// response the status is 0.
        /// </summary>
        public ApiException UserInfoResponseToException(IdentityModel.Client.ProtocolResponse response)
        {
            var reasonPhrase = response.ErrorType == IdentityModel.Client.ResponseErrorType.Protocol ? response.Error : response.HttpResponse?.ReasonPhrase;
            return HttpStatusCodeToException(response.HttpResponse?.StatusCode ?? 0, reasonPhrase);
        }

        /// <summary>
        /// The status prints as its enum name when defined, else as a number: 404 with "Not Found"
        /// gives "HTTP-status: NotFound Reason: Not Found", while 423 prints as "423".
        /// </summary>
        protected string GetErrorMessage(System.Net.HttpStatusCode statusCode, string reasonPhrase)
        {
            return $"HTTP-status: {statusCode.ToString()} Reason: {reasonPhrase}";
        }
    }
}
