using System;
using Microsoft.Synchronization;

namespace Mellera.Sync.Events
{
    /// <summary>
    /// Progress of a stage of the session, reported by the destination provider.
    /// </summary>
    internal class ProgressChangedEventArgs : EventArgs
    {
        public ProgressChangedEventArgs(SyncStagedProgressEventArgs e)
        {
            TotalWork = e.TotalWork;
            CompletedWork = e.CompletedWork;
            ProgressProvider = (Provider)Enum.Parse(typeof(Provider), e.ReportingProvider.ToString());
        }

        public uint TotalWork { get; }
        public uint CompletedWork { get; }
        public Provider ProgressProvider { get; }
    }
}
