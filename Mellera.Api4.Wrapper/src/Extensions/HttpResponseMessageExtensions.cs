/*
 * Throws the exception an IExceptionMapper builds from a response whose status is not a success.
 * The overloads without a mapper create a new DefaultExceptionMapper on each call. The overloads
 * with an accepted status let that one extra status through.
 */
using Mellera.Api4.Wrapper.Exceptions.Mappers;
using Mellera.Api4.Wrapper.Exceptions.Mappers.Impl;
using System.Net;
using System.Net.Http;

namespace Mellera.Api4.Wrapper.Extensions
{
    static class HttpResponseMessageExtensions
    {
        internal static void EnsureSuccess(this HttpResponseMessage response)
        {
            response.EnsureSuccess(new DefaultExceptionMapper());
        }

        internal static void EnsureSuccess(this HttpResponseMessage response, HttpStatusCode acceptStatusCode)
        {
            response.EnsureSuccess(acceptStatusCode, new DefaultExceptionMapper());
        }

        internal static void EnsureSuccess(this HttpResponseMessage response, IExceptionMapper mapper)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw mapper.HttpResponseMessageToException(response);
            }
        }

        internal static void EnsureSuccess(this HttpResponseMessage response, HttpStatusCode acceptStatusCode, IExceptionMapper mapper)
        {
            // Both conditions must hold to throw. For example, with acceptStatusCode 404, a 404
            // response passes but a 500 still throws.
            if (!response.IsSuccessStatusCode && response.StatusCode != acceptStatusCode)
            {
                throw mapper.HttpResponseMessageToException(response);
            }
        }
    }
}
