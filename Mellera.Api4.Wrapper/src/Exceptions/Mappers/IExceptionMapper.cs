/*
 * Turns a failed HTTP response, a status code with a reason phrase, or an IdentityModel protocol
 * response into an ApiException.
 */
using System.Net;
using System.Net.Http;


namespace Mellera.Api4.Wrapper.Exceptions.Mappers
{
    interface IExceptionMapper
    {
		ApiException HttpResponseMessageToException(HttpResponseMessage response);
		ApiException HttpStatusCodeToException(HttpStatusCode statusCode, string reasonPhrase);
		ApiException UserInfoResponseToException(IdentityModel.Client.ProtocolResponse response);
    }
}
