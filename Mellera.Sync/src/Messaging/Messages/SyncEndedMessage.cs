/*
 * Immutable outcome record passed to OnSyncEnded subscribers; the constructor sets every value
 * once and adjusts only the directory list.
 */
using System;
using System.Collections.Generic;
using Mellera.Sync.Exceptions;

namespace Mellera.Sync.Messaging.Messages
{
    /// <summary>
    /// End of a sync of one folder. Exception is null when it succeeded.
    /// </summary>
    public class SyncEndedMessage
    {
        public SyncEndedMessage(bool updateClients, bool hasRemoteUpdates, IEnumerable<Guid> changedDirectories, bool isTeam, SyncEngineException exception)
        {
            UpdateClients = updateClients;
            HasRemoteUpdates = hasRemoteUpdates;
            // A null list becomes an empty array, so subscribers can enumerate ChangedDirectories
            // without checking for null.
            ChangedDirectories = changedDirectories ?? new Guid[0];
            IsTeam = isTeam;
            Exception = exception;
        }

        public bool UpdateClients { get; }
        public bool HasRemoteUpdates { get; }
        public IEnumerable<Guid> ChangedDirectories { get; }
        public bool IsTeam { get; }
        public SyncEngineException Exception { get; }
    }
}
