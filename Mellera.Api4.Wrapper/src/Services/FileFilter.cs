namespace Mellera.Api4.Wrapper.Services
{
    /// <summary>
    /// Which entries a folder listing returns.
    /// </summary>
    public enum FileFilter
    {
        All
    }
}
