/*
 * Internal marker for which side, local or remote, an event came from.
 */
namespace Mellera.Sync.Events
{
    internal enum Provider
    {
        Local,
        Remote,
        Unknown
    }
}
