using System;
using System.Collections.Generic;
using Mellera.Sync.Exceptions;

namespace Mellera.Sync.Events
{
    /// <summary>
    /// End of one engine session. Error is null when the session succeeded; UpdateClients tells
    /// that changes were uploaded, and ChangedDirectoies names the remote folders they touched.
    /// </summary>
    public class SyncEndedEventArgs : EventArgs
    {
        public SyncEndedEventArgs(SyncEngineException error, bool updateClients, IEnumerable<Guid> changedDirectories)
        {
            Error = error;
            UpdateClients = updateClients;
            ChangedDirectoies = changedDirectories ?? new Guid[0];
        }

        public SyncEngineException Error { get; }
        public bool UpdateClients { get; }
        public IEnumerable<Guid> ChangedDirectoies { get; }
    }
}
