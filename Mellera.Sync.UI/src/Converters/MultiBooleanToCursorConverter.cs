/*
 * Picks the mouse cursor from several bound booleans. It first reduces them to one state the same
 * way as MultiBoolToBoolConverter. It then maps that state and the parameter flags to the Wait
 * cursor, the Hand cursor or null. Flags are matched as case-sensitive substrings of the
 * parameter.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;

namespace Mellera.Sync.UI.Converters
{
    public class MultiBooleanToCursorConverter : System.Windows.Data.IMultiValueConverter
    {
        #region IMultiValueConverter Members

        /// <summary>
        /// Convert method
        /// </summary>
        /// <param name="values">Values</param>
        /// <param name="targetType">Target type</param>
        /// <param name="parameter">Parameter</param>
        /// <param name="culture">Culture</param>
        /// <returns>An object</returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            Cursor cursor = null;

            var parameterString = parameter != null ? parameter.ToString() : string.Empty;

            // showHand only affects the state that does not get Wait; it never replaces Wait.
            bool showHandOnTrue = parameter != null && parameterString.Contains("showHand");
            bool returnReversed = parameter != null && parameterString.Contains("reversed");
            bool mixedValuesIsTrue = parameter != null && parameterString.Contains("mixedValuesIsTrue");

            // The first value is the reference; the loop stops at the first disagreement. Values
            // must be bools, and at least one is needed.
            bool currentState = (bool)(values.First());
            foreach (bool itemState in values)
            {
                if (currentState != itemState)
                {
                    currentState = mixedValuesIsTrue;
                    break;
                }
            }

            // Without reversed, true gives Wait and false gives Hand or null. With reversed, that
            // mapping is swapped. Example: {true, false} with "mixedValuesIsTrue showHand" gives
            // state true, hence Wait; adding "reversed" gives Hand.
            if (currentState)
            {
                if (returnReversed)
                {
                    if (showHandOnTrue)
                    {
                        cursor = Cursors.Hand;
                    }
                    else
                    {
                        cursor = null;
                    }
                }
                else
                {
                    cursor = Cursors.Wait;
                }
            }
            else
            {
                if (returnReversed)
                {
                    cursor = Cursors.Wait;
                }
                else
                {
                    if (showHandOnTrue)
                    {
                        cursor = Cursors.Hand;
                    }
                    else
                    {
                        cursor = null;
                    }
                }
            }

            // Null means no cursor is set by this binding.
            return cursor;
        }

        /// <summary>
        /// Convert back method
        /// </summary>
        /// <param name="value">Values</param>
        /// <param name="targetTypes">Target type</param>
        /// <param name="parameter">Parameter</param>
        /// <param name="culture">Culture</param>
        /// <returns>An object array</returns>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
