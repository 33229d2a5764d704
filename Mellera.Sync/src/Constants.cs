using Mellera.Sync.Events;

namespace Mellera.Sync
{
    internal static class Constants
    {
        /// <summary>
        /// Provider names carried by the apply events; SyncFolderManager compares them with
        /// Events.Provider names.
        /// </summary>
        public const string LOCAL_PROVIDER = nameof(Provider.Local);
        public const string REMOTE_PROVIDER = nameof(Provider.Remote);

        /// <summary>
        /// The Win32 path length limit.
        /// </summary>
        public const int MAX_PATH = 260;
    }
}
