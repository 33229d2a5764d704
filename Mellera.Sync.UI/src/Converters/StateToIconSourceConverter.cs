using System;
using System.Globalization;
using System.Windows.Data;
using Mellera.Sync.BaseResources;
using Mellera.Sync.UI.ViewModels.MainViewModelStates;

namespace Mellera.Sync.UI.Converters
{
    /// <summary>
    /// Maps a main view-model state to the tray icon URI. Paused and any unlisted or null value
    /// fall to the offline icon, so a URI is always returned unless the resource itself is null.
    /// </summary>
    public class StateToIconSourceConverter : IValueConverter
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
            Uri computedString = null;
            // Starting deliberately shares the offline icon. The three failure states share the
            // error icon.
            if (value is Starting)
                computedString = ResourceHelper.SystrayIconUri_Offline;
            else if (value is Ready)
                computedString = ResourceHelper.SystrayIconUri_Online;
            else if (value is Syncing)
                computedString = ResourceHelper.SystrayIconUri_Working;
            else if (value is Offline)
                computedString = ResourceHelper.SystrayIconUri_Offline;
            else if (value is InsufficientStorage)
                computedString = ResourceHelper.SystrayIconUri_Error;
            else if (value is TrialEnded)
                computedString = ResourceHelper.SystrayIconUri_Error;
            else if (value is Error)
                computedString = ResourceHelper.SystrayIconUri_Error;
            else computedString = ResourceHelper.SystrayIconUri_Offline;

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
