using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Mellera.Sync.UI.Converters
{
    /// <summary>
    /// Hides the target for null and for strings that are empty or only whitespace. Any other
    /// object, including an empty non-string value, is Visible.
    /// </summary>
    public class NullToVisibiltyConverter : IValueConverter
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
            string valueAsString = value as string;
            if (valueAsString != null && valueAsString.Trim().Length == 0)
                value = null;

            // This returns Collapsed rather than Hidden, so a hidden element frees its layout
            // space.
            return (value == null) ? Visibility.Collapsed : Visibility.Visible;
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
