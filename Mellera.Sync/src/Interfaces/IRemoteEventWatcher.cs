/*
 * Component with a single Start entry point for watching remote events.
 */
namespace Mellera.Sync.Interfaces
{
    public interface IRemoteEventWatcher
    {
        void Start();
    }
}
