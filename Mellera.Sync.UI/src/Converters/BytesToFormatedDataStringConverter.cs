/*
 * Formats a byte count for display: a 1024-based unit is chosen from the logarithm, the size is
 * scaled into that unit and rounded, and both are put into a localized resource template through
 * its %size% and %unit% placeholders.
 */
using Mellera.Sync.BaseResources;
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Data;

namespace Mellera.Sync.UI.Converters
{
    public class BytesToFormatedDataStringConverter : IValueConverter
    {
        internal enum UnitType
        {
            bytes = 0,
            KB = 1,
            MB = 2,
            GB = 3,
            TB = 4,
            PB = 5,
            EB = 6,
            ZB = 7,
            YB = 8,
            NB = 9,
            DB = 10
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var sizeInBytes = System.Convert.ToDouble(value);
            int unitInd = 0;

            // Zero or negative sizes skip the logarithm and stay at index 0, bytes.
            if (sizeInBytes > 0)
            {
                // This is the whole part of log base 1024: 5,000,000 bytes gives about 2.22, so
                // index 2 (MB), and the size is scaled to 5,000,000 / 1,048,576 ≈ 4.77.
                unitInd = (int)(Math.Log(sizeInBytes, 1024));

                if (unitInd > 0)
                {
                    double unit = Math.Pow(1024, unitInd);
                    sizeInBytes = (sizeInBytes / unit);
                }
            }

            var unitName = Enum.GetName(typeof(UnitType), unitInd);
            var stringSizeInBytes = "";
            // Units below GB are rounded to whole numbers, so 4.77 MB shows as 5; GB and larger
            // keep one decimal.
            if(unitInd < (int)UnitType.GB)
            {
                stringSizeInBytes = string.Format(Thread.CurrentThread.CurrentUICulture, "{0:0}", sizeInBytes);
            }
            else
            {
                stringSizeInBytes = string.Format(Thread.CurrentThread.CurrentUICulture, "{0:0.0}", sizeInBytes);
            }

            return ResourceHelper.FormatedDataStringWithUnit.Replace("%size%", stringSizeInBytes).Replace("%unit%", unitName);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
