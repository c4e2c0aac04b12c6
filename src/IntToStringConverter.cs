/*
 * One-way WPF converter that shows any bound value as its ToString text; converting back is not
 * supported.
 */
using System;
using System.Windows.Data;

namespace RaltaBex
{
    public class IntToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            
            return value.ToString();
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }
}
