/*
 * Transfer events pairing local and remote sides per operation; even values are local, odd values
 * remote.
 */
namespace Mellera.Sync.Messaging.Messages
{
    public enum TransferEventType
    {
        LocalCreate = 0,
        RemoteCreate = 1,
        LocalUpdate = 2,
        RemoteUpdate = 3,
        LocalDelete = 4,
        RemoteDelete = 5,
        LocalRename = 6,
        RemoteRename = 7,
        LocalMove = 8,
        RemoteMove = 9
    }
}
