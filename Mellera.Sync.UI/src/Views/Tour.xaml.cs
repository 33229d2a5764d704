/*
 * Shows a tour window whose DataContext is a TourViewModel, asking that view model to load its
 * data once the window has loaded.
 */
using Mellera.Sync.UI.ViewModels;
using System.ComponentModel;
using System.Windows;

namespace Mellera.Sync.UI.Views
{
    public partial class Tour : Window
    {
        TourViewModel ViewModel { get { return (TourViewModel)this.DataContext; } }

        public Tour()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the XAML is built before the view model is
        /// assigned.
        /// </summary>
        public Tour(TourViewModel tourViewModel) : this()
        {
            this.DataContext = tourViewModel;
            AttachEvents();
        }

        private void AttachEvents()
        {
        }

        private void DetachEvents()
        {
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.LoadViewModelData();
        }

        /// <summary>
        /// Undoes what AttachEvents registered.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            DetachEvents();
        }
    }
}
