/*
 * Turns a stored ProxySetting into the IWebProxy used for outgoing requests. Its ProxySettingMode
 * picks no proxy (null), the system proxy, or a custom host and port, and credentials are attached
 * when ProxyRequiresAuth is set.
 */
using System;
using System.Net;
using System.Reflection;
using log4net;
using Mellera.Sync.Common.Entities;

namespace Mellera.Sync.UI.Assemblers
{
    public static class ProxySettingAssembler
    {
        /// <summary>
        /// Used only to record a failed custom proxy construction.
        /// </summary>
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static IWebProxy Convert(ProxySetting proxySetting)
        {
            IWebProxy result;
            switch (proxySetting.ProxySettingMode)
            {
                case ProxySettingMode.None:
                    result = null;
                    break;
                case ProxySettingMode.WindowsDefault:
                    result = WebRequest.GetSystemWebProxy();
                    if (proxySetting.ProxyRequiresAuth)
                    {
                        result.Credentials = new NetworkCredential(proxySetting.Username, proxySetting.Password);
                    }
                    break;
                case ProxySettingMode.Custom:
                    try
                    {
                        // If building from host and port throws, for example for a host string
                        // that cannot form a URI, the system proxy is used instead. Credentials
                        // are then still applied to that fallback.
                        result = new WebProxy(proxySetting.Server, proxySetting.ServerPort);
                    }
                    catch(Exception ex)
                    {
                        logger.Error("Could not create webproxy object! Using default webproxy instead.", ex);
                        result = WebRequest.GetSystemWebProxy();
                    }
                    
                    if (proxySetting.ProxyRequiresAuth)
                    {
                        result.Credentials = new NetworkCredential(proxySetting.Username, proxySetting.Password);
                    }
                    break;
                default:
                    // Reached for enum values with no case above.
                    throw new ArgumentException("Invalid ProxySettingMode");
            }
            return result;
        }
    }
}
