/*
 * Applies a stored proxy setting process-wide by converting it and making it the default
 * WebRequest proxy.
 */
using Mellera.Sync.Common.Entities;
using Mellera.Sync.UI.Assemblers;
using System.Net;

namespace Mellera.Sync.UI.Helpers
{
    public static class ProxyHelper
    {
        public static void ApplySettings(ProxySetting proxySetting)
        {
            WebRequest.DefaultWebProxy = ProxySettingAssembler.Convert(proxySetting);
        }
    }
}
