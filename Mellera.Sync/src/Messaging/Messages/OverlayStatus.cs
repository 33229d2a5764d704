/*
 * Overlay states: Nornal, Added and Ignored.
 */
namespace Mellera.Sync.Messaging.Messages
{
    public enum OverlayStatus { Nornal, Added, Ignored };
}
