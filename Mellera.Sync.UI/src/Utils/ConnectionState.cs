/*
 * Connection status with two values: Up or Down.
 */
namespace Mellera.Sync.UI.Utils
{
    public enum ConnectionState
    {
        Up,
        Down
    }
}
