namespace Mellera.Sync.Common.Entities
{
    /// <summary>
    /// Explicit values, so the numbers stay stable if they are stored.
    /// </summary>
    public enum ProxySettingMode
    {
        NoProxy = 0,
        AutoDetect = 1,
        Manual = 2,
        // The names the proxy screen and the proxy assembler use, joined to the members above.
        None = NoProxy,
        WindowsDefault = AutoDetect,
        Custom = Manual,
        PredefinedProxy = Manual
    }
}
