namespace Mellera.Sync.Messaging.Messages
{
    /// <summary>
    /// Overlay commands. AppId is the local replica id of the sync folder the path lies in.
    /// </summary>
    public class SetOverlayMessage
    {
        public SetOverlayMessage(string appId, string path, OverlayStatus status)
        {
            AppId = appId;
            Path = path;
            Status = status;
        }

        public string AppId { get; }
        public string Path { get; }
        public OverlayStatus Status { get; }
    }

    public class RemoveOverlayMessage
    {
        public RemoveOverlayMessage(string appId, string path)
        {
            AppId = appId;
            Path = path;
        }

        public string AppId { get; }
        public string Path { get; }
    }

    public class DeleteOverlaysMessage
    {
        public DeleteOverlaysMessage(string appId)
        {
            AppId = appId;
        }

        public string AppId { get; }
    }

    /// <summary>
    /// Paths are the relative paths of the items the server holds for the sync folder.
    /// </summary>
    public class RefreshOverlaysMessage
    {
        public RefreshOverlaysMessage(ISyncSetting syncSetting, string[] paths)
        {
            SyncSetting = syncSetting;
            Paths = paths;
        }

        public ISyncSetting SyncSetting { get; }
        public string[] Paths { get; }
    }
}
