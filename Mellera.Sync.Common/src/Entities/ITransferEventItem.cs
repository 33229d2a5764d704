/*
 * A read-only transfer event: row id, path, time and kind.
 */
using System;

namespace Mellera.Sync.Common.Entities
{
    public interface ITransferEventItem
    {
        int Id { get; }
        string FullPath { get; }
        DateTime Time { get; }
        TransferEventType Type { get; }
    }
}
