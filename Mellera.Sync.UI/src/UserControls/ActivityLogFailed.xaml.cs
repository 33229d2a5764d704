namespace Mellera.Sync.UI.UserControls
{
    /// <summary>
    /// List of the sync events of items that could not be synced, bound to the FailedViewModel.
    /// </summary>
    public partial class ActivityLogFailed
    {
        public ActivityLogFailed()
        {
            InitializeComponent();
        }
    }
}
