/*
 * Turns failed IdentityModel protocol responses into exceptions. Each overload throws whatever the
 * mapper's UserInfoResponseToException builds when IsError is set. The overloads without a mapper
 * pass a new IdentityExceptionMapper.
 */
using Mellera.Api4.Wrapper.Exceptions.Mappers.Impl;
using System.Net;
using Mellera.Api4.Wrapper.Exceptions.Mappers;
using IdentityModel.Client;

namespace Mellera.Api4.Wrapper.Extensions
{
    public static class IdentityModelResponseExtensions
    {
        internal static void EnsureSuccess(this IdentityModel.Client.ProtocolResponse response)
        {
            response.EnsureSuccess(new IdentityExceptionMapper());
        }

        internal static void EnsureSuccess(this IdentityModel.Client.ProtocolResponse response,
            HttpStatusCode acceptStatusCode)
        {

            response.EnsureSuccess(acceptStatusCode, new IdentityExceptionMapper());
        }
        internal static void EnsureSuccess(this IdentityModel.Client.ProtocolResponse response, IExceptionMapper mapper)
        {
            if (response.IsError)
            {
                throw mapper.UserInfoResponseToException(response);
            }
        }

        internal static void EnsureSuccess(this IdentityModel.Client.ProtocolResponse response, HttpStatusCode acceptStatusCode,
            IExceptionMapper mapper)
        {
            // An error whose HTTP status equals acceptStatusCode is tolerated. For example, with
            // acceptStatusCode 404, an error response carrying 404 returns quietly. If
            // HttpResponse is null, the comparison sees null, which never equals a status, so the
            // error still throws.
            if (response.IsError && response.HttpResponse?.StatusCode != acceptStatusCode)
            {
                throw mapper.UserInfoResponseToException(response);
            }
        }
    }
}
