/*
 * Chooses the tray icon URI for the main view model's state by testing the state object's runtime
 * type. Starting and Offline get the offline icon, Ready gets online, and Syncing gets working.
 * InsufficientStorage, TrialEnded and Error get the error icon. Any other value, null included,
 * falls back to the offline icon.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Mellera.Sync.BaseResources;
using Mellera.Sync.UI.ViewModels.MainViewModelStates;

namespace Mellera.Sync.UI.Converters
{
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
            Uri iconUri = null;
            // Checks run in order and the first match wins, so if one listed state class derives
            // from another, its place in this chain decides the icon. Paused has no branch here
            // and takes the final else.
            if (value is Starting)
                iconUri = ResourceHelper.SystrayIconUri_Offline;
            else if (value is Ready)
                iconUri = ResourceHelper.SystrayIconUri_Online;
            else if (value is Syncing)
                iconUri = ResourceHelper.SystrayIconUri_Working;
            else if (value is Offline)
                iconUri = ResourceHelper.SystrayIconUri_Offline;
            else if (value is InsufficientStorage)
                iconUri = ResourceHelper.SystrayIconUri_Error;
            else if (value is TrialEnded)
                iconUri = ResourceHelper.SystrayIconUri_Error;
            else if (value is Error)
                iconUri = ResourceHelper.SystrayIconUri_Error;
            else iconUri = ResourceHelper.SystrayIconUri_Offline;

            // Returns a Uri rather than a loaded image.
            return iconUri;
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
