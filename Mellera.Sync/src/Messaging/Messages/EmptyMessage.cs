namespace Mellera.Sync.Messaging.Messages
{
    /// <summary>
    /// A message that carries nothing but the fact that it was sent.
    /// </summary>
    public class EmptyMessage
    {
    }
}
