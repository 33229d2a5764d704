/*
 * Shows an element only when the bound state's class name matches the one named in the parameter.
 * Options can invert the match and pick Hidden or Collapsed for the non-visible case. The
 * parameter has the form "TypeName;reverse;fallback", for example "Syncing;false;collapsed". Any
 * exception while reading it is logged and the result is Hidden.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using log4net;
using Mellera.Sync.UI.ViewModels.MainViewModelStates;

namespace Mellera.Sync.UI.Converters
{
    public class StateToVisibilityConverter : IValueConverter
    {
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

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
            // Returned unchanged whenever the try block throws.
            var visibility = Visibility.Hidden; // Default value if anything goes wrong

            try
            {
                bool isSameTypeName = false;
                // A null parameter, or one with fewer than three ';' parts, throws here or at the
                // indexing below. That ends in the catch with Hidden, even when the type would
                // match.
                var parameters = parameter.ToString().Split(';').ToList();
                var typeName = parameters[0];
                bool shouldReverseMatch = false;
                Visibility fallback = Visibility.Hidden;

                // Compares Type.Name only, without namespace. A value that is not a
                // MainViewModelState never matches, so with reverse set it becomes Visible.
                if (value is MainViewModelState)
                {
                    isSameTypeName = value.GetType().Name.Equals(typeName);
                }

                // An unparsable second part leaves reverse off; "True" and "true" are both
                // accepted.
                Boolean.TryParse(parameters[1], out shouldReverseMatch);

                if (shouldReverseMatch)
                {
                    isSameTypeName = !isSameTypeName;
                }

                if (parameters[2] != null)
                {
                    // Any fallback text other than hidden or collapsed, in any letter case, keeps
                    // Hidden.
                    if (parameters[2].ToLower().Equals("hidden"))
                    {
                        fallback = Visibility.Hidden;
                    }
                    else if (parameters[2].ToLower().Equals("collapsed"))
                    {
                        fallback = Visibility.Collapsed;
                    }
                }

                // Example: "Ready;true;collapsed" gives Collapsed when the state is Ready and
                // Visible when it is Syncing.
                visibility = isSameTypeName ? Visibility.Visible : fallback;
            }
            catch (Exception exception)
            {
                logger.Error(exception);
            }

            return visibility;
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
