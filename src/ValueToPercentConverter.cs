/*
 * Multi-binding converter that shows the first value as a whole-number percentage of the second;
 * e.g. 1 and 3 give "33%". Converting back is not supported.
 */
using System;
using System.Windows.Data;

namespace RaltaBex
{
  public class ValueToPercentConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double v1 = System.Convert.ToDouble(values[0]);
            double v2 = System.Convert.ToDouble(values[1]);
            return string.Format("{0:F0}", v1 / v2 * 100) + "%";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
