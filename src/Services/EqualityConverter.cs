/*
 * WPF value converter that reports whether a bound value's string form matches the parameter, and
 * writes the parameter back when set true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ObsaVan.Services
{
    public class EqualityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString() == parameter?.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if ((bool)value)
            {
                return parameter;
            }

            // A false value leaves the source unchanged instead of clearing it.
            return Binding.DoNothing;
        }
    }
}
