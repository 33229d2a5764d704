namespace Mellera.Sync.Common.Entities
{
    /// <summary>
    /// Explicit values, so the numbers stay stable if they are stored.
    /// </summary>
    public enum ProxySettingMode
    {
        NoProxy = 0,
        AutoDetect = 1,
        Manual = 2
    }
}
