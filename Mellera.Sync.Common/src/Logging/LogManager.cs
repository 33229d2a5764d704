using System;
using log4net;

namespace Mellera.Sync.Common.Logging
{
    /// <summary>
    /// Hands out log4net loggers. It lives outside the namespaces that enclose the other Common
    /// files, so there it does not hide log4net.LogManager.
    /// </summary>
    public static class LogManager
    {
        public static ILog GetLogger(Type type)
        {
            return log4net.LogManager.GetLogger(type);
        }
    }
}
