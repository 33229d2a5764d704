namespace Mellera.Sync.UI.UserControls
{
    /// <summary>
    /// Folder tree of an ExcludeFoldersViewModel: unchecked folders are not synced.
    /// </summary>
    public partial class ExcludeFolders
    {
        public ExcludeFolders()
        {
            InitializeComponent();
        }
    }
}
