/*
 * Turns a bound boolean into a WPF Visibility: true is Visible and false is Collapsed, the
 * parameter "hidden" uses Hidden in place of Collapsed, and "reversed" inverts the mapping.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Mellera.Sync.UI.Converters
{
    public class BooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var boolValue = System.Convert.ToBoolean(value);
            // One parameter string can set only one flag, so "reversed" hides with Collapsed; a
            // null value counts as false.
            var Reversed = (parameter != null && parameter.Equals("reversed")) ? true : false;
            var Hidden = (parameter != null && parameter.Equals("hidden")) ? true : false;
            if (boolValue)
            {
                return (Reversed) ? (Hidden ? Visibility.Hidden : Visibility.Collapsed) : Visibility.Visible;
            }
            else
            {
                return (Reversed) ? Visibility.Visible : (Hidden ? Visibility.Hidden : Visibility.Collapsed);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
