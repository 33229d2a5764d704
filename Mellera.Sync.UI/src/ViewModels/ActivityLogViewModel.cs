/*
 * Combines the failed-items and history view models of the activity log and loads them one after
 * the other under a single working/completed notification pair.
 */
using Mellera.Sync.UI.ViewModels.ActivityLog;
using Mellera.Sync.Common.BaseClasses;
using Mellera.Sync.UI.Utils;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Mellera.Sync.UI.ViewModels
{
    public class ActivityLogViewModel : ViewModelBase
    {
        #region Bindings

        public FailedViewModel FailedViewModel { get; private set; }
        public HistoryViewModel HistoryViewModel { get; private set; }

        #endregion

        #region Constructors
        public ActivityLogViewModel()
        {
            if (!this.IsInDesignTime()) throw new ArgumentException("Design time ctor used out of design time.");

            LoadDesignTimeData();
        }

        public ActivityLogViewModel(FailedViewModel failedViewModel, HistoryViewModel historyViewModel)
        {
            // Throws ArgumentException, not ArgumentNullException, with the parameter name as its
            // message.
            FailedViewModel = failedViewModel ?? throw new ArgumentException("failedViewModel");
            HistoryViewModel = historyViewModel ?? throw new ArgumentException("historyViewModel");
        }
        #endregion

        #region Data Loaders

        /// <summary>
        /// Failed items load completely before history starts. If the first load throws, history is
        /// not loaded, and the exception, including an OperationCanceledException from the shared
        /// token, goes to OnViewModelError.
        /// </summary>
        public async Task LoadViewModelData(CancellationToken cancellationToken = default(CancellationToken))
        {
            try
            {
                OnViewModelWorking();

                await FailedViewModel.LoadViewModelDataAsync(cancellationToken);
                await HistoryViewModel.LoadViewModelDataAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                OnViewModelError(ex);
            }
            finally
            {
                OnViewModelWorkCompleted();
            }
        }

        #endregion

        #region Design time

        private void LoadDesignTimeData()
        {
            // The design-time children are built with their parameterless constructors.
            FailedViewModel = new FailedViewModel();
            HistoryViewModel = new HistoryViewModel();
        }
        #endregion
    }
}
