namespace Mellera.Sync.UI.UserControls
{
    /// <summary>
    /// List of the latest transfers, bound to the HistoryViewModel.
    /// </summary>
    public partial class ActivityLogHistory
    {
        public ActivityLogHistory()
        {
            InitializeComponent();
        }
    }
}
