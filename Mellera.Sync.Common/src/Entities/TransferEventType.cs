/*
 * Kinds of transfer event: create, update, delete, rename or move, each on the local or remote
 * side. The values run 0 to 9 in declared order.
 */
namespace Mellera.Sync.Common.Entities
{
    public enum TransferEventType
    {
        LocalCreate,
        RemoteCreate,
        LocalUpdate,
        RemoteUpdate,
        LocalDelete,
        RemoteDelete,
        LocalRename,
        RemoteRename,
        LocalMove,
        RemoteMove
    }
}
