using System.Net;

namespace Mellera.Api4.Wrapper.Exceptions
{
    /// <summary>
    /// Non-standard http-status-codes have to be defined here since framework only supports a handful.
    /// see also https://en.wikipedia.org/wiki/List_of_HTTP_status_codes
    /// </summary>
    internal class CustomHttpStatusCodes
    {
        /// <summary>
        /// see https://developer.mozilla.org/en-US/docs/Web/HTTP/Status/423
        /// </summary>
        internal const HttpStatusCode Locked = (HttpStatusCode)423;

        /// <summary>
        /// see https://developer.mozilla.org/en-US/docs/Web/HTTP/Status/507
        /// </summary>
        internal const HttpStatusCode InsufficientStorage = (HttpStatusCode)507;
    }
}
