/*
 * Code-behind for the selective sync setup step; it gives the step's three radio buttons a group
 * name that is unique to each instance.
 */
using System.Windows;
using System.Windows.Controls;
using Mellera.Sync.UI.ViewModels;

namespace Mellera.Sync.UI.UserControls.SetupWizard
{
    public partial class WizardStepSelectiveSync : UserControl
    {
        private static int m_GroupNameCounter;
        //------------------------------
        private ViewModels.SetupWizard.SelectiveSyncViewModel ViewModel{ get { return (ViewModels.SetupWizard.SelectiveSyncViewModel)DataContext; } }

        public WizardStepSelectiveSync()
        {
            InitializeComponent();

            // The static counter is shared by all instances: the first gets isSelectiveSync1 and
            // the second isSelectiveSync2, so the buttons of two instances never act as one group.
            string groupName = string.Format("isSelectiveSync{0}", ++m_GroupNameCounter);
            isSelectiveSyncDoNotSyncRadioButton.GroupName = groupName;
            isSelectiveSyncSelectiveRadioButton.GroupName = groupName;
            isSelectiveSyncSyncAllRadioButton.GroupName = groupName;
        }
    }
}
