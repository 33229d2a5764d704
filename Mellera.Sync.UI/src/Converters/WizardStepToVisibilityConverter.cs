using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Mellera.Sync.UI.ViewModels;

namespace Mellera.Sync.UI.Converters
{
    /// <summary>
    /// Visible only when the bound wizard step equals the step named in the parameter; otherwise
    /// Hidden, which keeps its layout space.
    /// </summary>
    public class WizardStepToVisibilityConverter : System.Windows.Data.IValueConverter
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
            var val = ConvertObjectToWizardStep(value);
            // A null value or parameter, or a name that is not a WizardStep, makes this throw.
            return ConvertObjectToWizardStep(parameter).Equals(val) ? Visibility.Visible : Visibility.Hidden;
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

        private SetupWizardViewModel.WizardStep ConvertObjectToWizardStep(object value)
        {
            return (SetupWizardViewModel.WizardStep)Enum.Parse(typeof(SetupWizardViewModel.WizardStep), value.ToString());
        }

        #endregion
    }
}
