/*
 * Component with a single Start entry point for overlay handling.
 */
namespace Mellera.Sync.Interfaces
{
    public interface IOverlayManager
    {
        void Start();
    }
}
