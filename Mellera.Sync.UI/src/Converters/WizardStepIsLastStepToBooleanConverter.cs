/*
 * Tells whether the bound wizard step is the last entry of SetupWizardViewModel.WizardStepList.
 * Both sides are normalized by parsing their text into the WizardStep enum before comparing, and a
 * boolean-parsable parameter inverts the result.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using Mellera.Sync.UI.ViewModels;

namespace Mellera.Sync.UI.Converters
{
    class WizardStepIsLastStepToBooleanConverter : IValueConverter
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
            // A null value throws, and text that does not parse as a WizardStep throws
            // ArgumentException; nothing here catches either.
            var val = ConvertObjectToWizardStep(value);
            // Read on every call, so the list must be non-empty; Last throws otherwise.
            var lastValue = ConvertObjectToWizardStep(SetupWizardViewModel.WizardStepList.Last());

            bool shouldNot = false;
            var conditionMatched = lastValue.Equals(val);

            // A null parameter, or text that does not parse as a boolean, leaves the match
            // unchanged.
            if (parameter != null && Boolean.TryParse(parameter.ToString(), out shouldNot))
            {
                conditionMatched = !conditionMatched;
            }

            return conditionMatched;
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

        /// <summary>
        /// Enum.Parse on the ToString text accepts either a WizardStep value or a case-sensitive
        /// member-name string.
        /// </summary>
        private SetupWizardViewModel.WizardStep ConvertObjectToWizardStep(object value)
        {
            return (SetupWizardViewModel.WizardStep)Enum.Parse(typeof(SetupWizardViewModel.WizardStep), value.ToString());
        }

        #endregion
    }
}
