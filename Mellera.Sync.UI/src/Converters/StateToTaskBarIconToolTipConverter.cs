using System;
using System.Globalization;
using System.Windows.Data;
using Mellera.Sync.BaseResources;

namespace Mellera.Sync.UI.Converters
{
    /// <summary>
    /// Builds the tray tooltip by putting the status text from StateToStringConverter into the
    /// "%state%" placeholder. An unknown state leaves the placeholder replaced by an empty string.
    /// </summary>
    public class StateToTaskBarIconToolTipConverter : IValueConverter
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
            var stateToStringConverter = new StateToStringConverter();
            var statusMessage = stateToStringConverter.Convert(value, targetType, parameter, culture) as string;
            return ResourceHelper.SystrayTooltip.Replace("%state%", statusMessage);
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
