/*
 * Reports one replica's progress as completed work out of total work, along with the provider
 * doing it; the values are stored unchecked.
 */
using System;

namespace Mellera.Sync.Messaging.Messages
{
    public class ProgressChangedMessage
    {
        public ProgressChangedMessage(Guid replicaId, int totalWork, int completedWork, Provider provider)
        {
            ReplicaId = replicaId;
            TotalWork = totalWork;
            CompletedWork = completedWork;
            Provider = provider;
        }

        public Guid ReplicaId { get; }
        public int TotalWork { get; }
        public int CompletedWork { get; }
        public Provider Provider { get; }
    }
}
