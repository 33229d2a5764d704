/*
 * Public counterpart of the internal event Provider: local, remote or unknown origin.
 */
namespace Mellera.Sync.Messaging.Messages
{
    public enum Provider
    {
        Local,
        Remote,
        Unknown
    }
}
