namespace Mellera.Sync.Logging
{
    /// <summary>
    /// The Logging namespace that RemoteEventWatcher imports. The engine logs through log4net
    /// directly, and 008's App configures the appender, so nothing here may be named LogManager
    /// or ILog.
    /// </summary>
    public static class LoggingNamespace
    {
    }
}
