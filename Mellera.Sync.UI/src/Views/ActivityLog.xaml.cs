/*
 * Shows the activity log window: the injecting constructor sets the view model as DataContext and
 * subscribes to its error event, and Window_Loaded starts the view model's data load. Errors
 * raised by the view model and failures while loading are both shown through the dialog manager,
 * with this window as owner.
 */
using log4net;
using System;
using System.Windows;
using Mellera.Sync.UI.Managers;
using Mellera.Sync.UI.Utils;
using System.Globalization;
using System.Windows.Markup;
using Mellera.Sync.UI.ViewModels;

namespace Mellera.Sync.UI.Views
{
    /// <summary>
    /// Interaction logic for ActivityLog.xaml
    /// </summary>
    public partial class ActivityLog
    {
        #region fields

        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IDialogManager m_DialogManager;

        #endregion

        #region properties

        public ActivityLogViewModel ViewModel
        {
            get
            {
                return (ActivityLogViewModel)DataContext;
            }
        }


        #endregion

        #region ctor

        /// <summary>
        /// Design-time only consructor
        /// </summary>
        public ActivityLog()
        {
            // Throws when used outside the designer, so at runtime the window must be built with
            // its view model and dialog manager.
            if (!ExtensionsForDesignTime.IsInDesignTime(this))
                throw new ArgumentException("Design time ctor used out of design time.");

            InitializeComponent();
        }

        public ActivityLog(ActivityLogViewModel activityLogViewModel, IDialogManager dialogManager)
        {
            InitializeComponent();
            this.Language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.Name);
            this.DataContext = activityLogViewModel;
            this.m_DialogManager = dialogManager;
            // Runs after DataContext is set, because AttachEvents reaches the view model through
            // the ViewModel property.
            AttachEvents();
        }

        #endregion
        
        #region methods

        #region private methods

        private void AttachEvents()
        {
            ViewModel.ViewModelError += ViewModel_ViewModelError;
        }

        #endregion

        #endregion

        #region events
        private void ViewModel_ViewModelError(object sender, Common.BaseClasses.ViewModelErrorEventArgs e)
        {
            try
            {
                m_DialogManager.ShowErrorMessage(this, e.ViewModelException);
            }
            catch (Exception ex)
            {

                Logger.Error(ex);
                // If showing the error itself fails, it is logged and rethrown to the code that
                // raised the event.
                throw;
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await ViewModel.LoadViewModelData();
            }
            catch (Exception ex)
            {
                // Load failures are shown in a dialog rather than escaping the async void handler.
                m_DialogManager.ShowErrorMessage(this, ex);
            }
        }
        #endregion
    }
}
