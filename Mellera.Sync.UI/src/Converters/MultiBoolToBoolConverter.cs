/*
 * Collapses several bound booleans into one for a MultiBinding. When all values agree, the result
 * is their common value. When any differ, the result is the mixedValuesIsTrue flag. The result can
 * then be inverted with the reversed flag.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Mellera.Sync.UI.Converters
{
    public class MultiBoolToBoolConverter : System.Windows.Data.IMultiValueConverter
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
            // Flags are found by case-sensitive substring search, so a parameter such as
            // "reversed,mixedValuesIsTrue" turns on both.
            var parameterString = parameter != null ? parameter.ToString() : string.Empty;
            bool returnReversed = parameter != null && parameterString.Contains("reversed");
            bool mixedValuesIsTrue = parameter != null && parameterString.Contains("mixedValuesIsTrue");

            // Every value must unbox to bool, and an empty array makes First throw. Example:
            // {true, false} with no flags gives false.
            bool currentState = (bool)(values.First());
            foreach (bool itemState in values)
            {
                if (currentState != itemState)
                {
                    currentState = mixedValuesIsTrue;
                    break;
                }
            }

            // Inversion happens after mixing: mixed inputs with "mixedValuesIsTrue reversed"
            // return false.
            return returnReversed ? !currentState : currentState;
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
