/*
 * Produces the localized status text for the main view model's state, picking a resource string by
 * the state's runtime type. A Syncing state with a positive remaining-operation count fills that
 * count into a template. StateToTaskBarIconToolTipConverter reuses this text inside the tray
 * tooltip.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Mellera.Sync.BaseResources;
using Mellera.Sync.UI.ViewModels.MainViewModelStates;

namespace Mellera.Sync.UI.Converters
{
    public class StateToStringConverter : IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// Convert method
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="targetType">Target type</param>
        /// <param name="parameter">Parameter</param>
        /// <param name="culture">Culture</param>
        /// <returns>An object</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Stays empty for null or any type without a branch below.
            var computedString = string.Empty;
            // First match wins, as in StateToIconSourceConverter, but here Paused has its own
            // text.
            if (value is Starting)
                computedString = ResourceHelper.ApplicationStateText_Starting;
            else if (value is Ready)
                computedString = ResourceHelper.ApplicationStateText_Ready;
            else if (value is Paused)
                computedString = ResourceHelper.ApplicationStateText_Paused;
            else if (value is Syncing)
            {
                var syncingState = (Syncing) value;
                // Example: RemainingOperations 5 replaces every "%remaining%" in the progress
                // template with "5". A count of 0 or less uses the plain syncing text.
                if (syncingState.RemainingOperations > 0)
                    computedString =
                        ResourceHelper.ApplicationStateText_ReadyWithProgress.Replace("%remaining%",
                            syncingState.RemainingOperations.ToString());
                else
                    computedString = ResourceHelper.ApplicationStateText_Syncing;
            }
            else if (value is Offline)
                computedString = ResourceHelper.ApplicationStateText_Offline;
            else if (value is InsufficientStorage)
                computedString = ResourceHelper.ApplicationStateText_InsufficientStorage;
            else if (value is TrialEnded)
                computedString = ResourceHelper.ApplicationStateText_TrialEnded;
            else if (value is Error)
                computedString = ResourceHelper.ApplicationStateText_Error;
            return computedString;
        }

        /// <summary>
        /// Convert back method
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="targetType">Target type</param>
        /// <param name="parameter">Parameter</param>
        /// <param name="culture">Culture</param>
        /// <returns>An object</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
