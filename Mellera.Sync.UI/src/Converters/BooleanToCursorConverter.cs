/*
 * Turns a bound boolean into a WPF cursor: true gives the wait cursor, and false gives null or,
 * with the parameter "showHand", the hand cursor; "reversed" swaps the two cases.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Mellera.Sync.UI.Converters
{
    public class BooleanToCursorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var boolValue = System.Convert.ToBoolean(value);
            // The parameter is matched as one whole string, so at most one flag is set per
            // binding; with "reversed", a true value therefore yields null rather than the hand
            // cursor.
            var showHand = (parameter != null && parameter.Equals("showHand")) ? true : false;
            var reversed = (parameter != null && parameter.Equals("reversed")) ? true : false;

            if (boolValue)
            {
                return (reversed) ? (showHand ? System.Windows.Input.Cursors.Hand : null) : System.Windows.Input.Cursors.Wait;
            }
            else
            {
                return (reversed) ? System.Windows.Input.Cursors.Wait : (showHand ? System.Windows.Input.Cursors.Hand : null);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
