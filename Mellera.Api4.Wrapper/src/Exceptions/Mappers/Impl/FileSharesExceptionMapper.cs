/*
 * Maps Not Found to FileShareNotFound and hands every other status to an optional inner mapper, or
 * returns Unhandled when none was given.
 */
using System.Net;

namespace Mellera.Api4.Wrapper.Exceptions.Mappers.Impl
{
    internal class FileSharesExceptionMapper : ExceptionMapperBase
    {
        private readonly IExceptionMapper m_InnerMapper;

        /// <summary>
        /// Without an inner mapper every status but Not Found becomes Unhandled.
        /// </summary>
        public FileSharesExceptionMapper()
        { }

        public FileSharesExceptionMapper(IExceptionMapper inner)
        {
            m_InnerMapper = inner;
        }

        public override ApiException HttpStatusCodeToException(HttpStatusCode statusCode, string reasonPhrase)
        {
            // The inner mapper builds its own message, so this one is used only by the Not Found
            // and Unhandled branches.
            string message = GetErrorMessage(statusCode, reasonPhrase);
            switch (statusCode)
            {
                case HttpStatusCode.NotFound:
                    return new ApiException(message, StatusCode.FileShareNotFound);

                default:
                    if (m_InnerMapper == null)
                        return new ApiException(message, StatusCode.Unhandled);
                    else
                        return m_InnerMapper.HttpStatusCodeToException(statusCode, reasonPhrase);
            }
        }
    }
}
