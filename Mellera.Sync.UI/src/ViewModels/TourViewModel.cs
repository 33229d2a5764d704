/*
 * Steps a fixed four-page tour back and forth. CurrentStep holds the zero-based page and, whenever
 * it is set in range, recomputes IsAtFirstStep and IsAtFinalStep. The Previous and Next commands
 * read those flags plus the base class's IsBusy in CanExecute and raise CanExecuteChanged on every
 * property change, so bound buttons follow the current step. The commands are created only outside
 * design time and stay null in the designer.
 */
namespace Mellera.Sync.UI.ViewModels
{
    using Mellera.Sync.Common.BaseClasses;
    using Mellera.Sync.UI.Utils;
    using System;
    using System.Windows.Input;

    public class TourViewModel : ViewModelBase
    {
        #region Members

        /// <summary>
        /// Steps run from 0 to TotalSteps - 1, here 0 to 3.
        /// </summary>
        private const int TotalSteps = 4;

        private int m_CurrentStep;
        /// <summary>
        /// Starts true to match CurrentStep's default of 0, since the setter has not run yet.
        /// </summary>
        private bool m_IsAtFirstStep = true;
        private bool m_IsAtFinalStep;

        #endregion

        #region Properties

        public ICommand Previous { get; set; }
        public ICommand Next { get; set; }

        public int CurrentStep
        {
            get { return this.m_CurrentStep; }
            // Values outside 0 to TotalSteps - 1 are ignored silently, with no notification:
            // setting 4 or -1 leaves the step unchanged.
            private set
            {
                if (value >= 0 && value < TotalSteps)
                {
                    this.m_CurrentStep = value;
                    this.RaisePropertyChanged(() => CurrentStep);

                    // Example: moving from 2 to 3 sets IsAtFirstStep false and IsAtFinalStep true,
                    // because 3 + 1 equals 4.
                    this.IsAtFirstStep = (CurrentStep == 0);
                    this.IsAtFinalStep = (CurrentStep + 1 == TotalSteps);
                }
            }
        }

        public bool IsAtFirstStep
        {
            get { return m_IsAtFirstStep; }
            // Raises a notification on every assignment, even when unchanged, so each step change
            // fires both flags.
            private set
            {
                this.m_IsAtFirstStep = value;
                this.RaisePropertyChanged(() => IsAtFirstStep);
            }
        }

        public bool IsAtFinalStep
        {
            get { return this.m_IsAtFinalStep; }
            private set
            {
                this.m_IsAtFinalStep = value;
                this.RaisePropertyChanged(() => IsAtFinalStep);
            }
        } 

        #endregion

        #region Constructor

        public TourViewModel()
        {
            if (this.IsInDesignTime())
            {
                this.LoadDesignTimeData();
            }
            else
            {
                this.Previous = new PreviousCommand(this);
                this.Next = new NextCommand(this);
            }
        }

        #endregion

        /// <summary>
        /// Does nothing; the tour starts at step 0 from the field defaults.
        /// </summary>
        internal void LoadViewModelData()
        {
        }

        /// <summary>
        /// The guard and the CurrentStep setter's range check both keep the step from going below
        /// 0.
        /// </summary>
        private void PreviousImplementation()
        {
            if (!this.IsAtFirstStep)
            {
                this.CurrentStep--;
            }
        }

        /// <summary>
        /// Stops at the final step; the setter would also reject a value of TotalSteps.
        /// </summary>
        private void NextImplementation()
        {
            if (!this.IsAtFinalStep)
            {
                this.CurrentStep++;
            }
        }

        private void LoadDesignTimeData()
        {
            if (this.IsInDesignTime())
            {
            }
        }

        #region Commands

        /// <summary>
        /// Disabled at the first step or while the base class reports IsBusy; it re-queries on any
        /// property change through the lambda subscription.
        /// </summary>
        private class PreviousCommand : ICommand
        {
            private readonly TourViewModel m_ViewModel;

            public PreviousCommand(TourViewModel viewModel)
            {
                this.m_ViewModel = viewModel;
                this.m_ViewModel.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler((s, e) =>
                {
                    if (this.CanExecuteChanged != null)
                    {
                        this.CanExecuteChanged(this, EventArgs.Empty);
                    }
                });
            }

            public bool CanExecute(object parameter)
            {
                if (this.m_ViewModel == null)
                {
                    return false;
                }

                if (this.m_ViewModel.IsBusy)
                {
                    return false;
                }

                if (this.m_ViewModel.IsAtFirstStep)
                {
                    return false;
                }

                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                this.m_ViewModel.PreviousImplementation();
            }
        }

        /// <summary>
        /// Same pattern as PreviousCommand, but it is disabled at the final step instead of the
        /// first.
        /// </summary>
        private class NextCommand : ICommand
        {
            private readonly TourViewModel m_ViewModel;

            public NextCommand(TourViewModel viewModel)
            {
                this.m_ViewModel = viewModel;
                this.m_ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            }

            private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (this.CanExecuteChanged != null)
                {
                    this.CanExecuteChanged(this, EventArgs.Empty);
                }
            }

            public bool CanExecute(object parameter)
            {
                if (this.m_ViewModel == null)
                {
                    return false;
                }

                if (this.m_ViewModel.IsBusy)
                {
                    return false;
                }

                if (this.m_ViewModel.IsAtFinalStep)
                {
                    return false;
                }

                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                this.m_ViewModel.NextImplementation();
            }
        } 

        #endregion
    }
}
