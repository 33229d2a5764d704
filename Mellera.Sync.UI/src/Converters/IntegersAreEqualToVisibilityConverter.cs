using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

using log4net;
using System.Reflection;

namespace Mellera.Sync.UI.Converters
{
    public class IntegersAreEqualToVisibilityConverter : IValueConverter
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Converts a int value to visible or hidden if it's equal to a given parameter. Empty values are treated as zero (0).
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter">An int which the converter will compare to the value</param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Visibility resultVisibility = Visibility.Hidden;

            try
            {
                bool returnValue = false;
                // The parameter has the form "value;inverted;mode", such as "2;true;collapsed".
                // All three parts are required: a missing part throws, which is logged, and the
                // result is Hidden.
                List<string> paramsList = parameter.ToString().Split(';').ToList();
                int paramValue = int.Parse(paramsList[0]);
                
                bool isInverted = false;
                Visibility equalsCaseVisibility = Visibility.Hidden;

                // A non-int value never matches, so null or empty counts as unequal, not as zero.
                if (value is int)
                {
                    returnValue= value.Equals(paramValue);
                }

                // A part that is not a valid bool leaves isInverted false.
                bool.TryParse(paramsList[1], out isInverted);

                if (isInverted)
                {
                    returnValue = !returnValue;
                }

                // Should we set visibility to  collapsed or hidden when not matching.
                if (paramsList[2] != null)
                {
                    if (paramsList[2].ToLower().Equals("hidden"))
                    {
                        equalsCaseVisibility = Visibility.Hidden;
                    }
                    else if (paramsList[2].ToLower().Equals("collapsed"))
                    {
                        equalsCaseVisibility = Visibility.Collapsed;
                    }
                }

                // An unknown mode word keeps Hidden for the false case.
                resultVisibility = returnValue ? Visibility.Visible : equalsCaseVisibility;
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return resultVisibility;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
