/*
 * WPF converter from a hex colour string to a SolidColorBrush, falling back to black for null,
 * empty or unparsable input, and converting a brush back to its colour string.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ObsaVan.Services
{
    [ValueConversion(typeof(string), typeof(SolidColorBrush))]
    public class HexToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var hexValue = value as string;
            if (hexValue != null && !string.IsNullOrEmpty(hexValue))
            {
                try
                {
                    // Adds the leading hash BrushConverter expects, so "FF0000" becomes "#FF0000";
                    // a named colour such as "Red" becomes "#Red", fails to parse and ends up
                    // black.
                    if (!hexValue.StartsWith("#"))
                    {
                        hexValue = "#" + hexValue;
                    }

                    return (SolidColorBrush)new BrushConverter().ConvertFrom(hexValue);
                }
                catch (Exception)
                {
                    return new SolidColorBrush(Colors.Black);
                }
            }
            return new SolidColorBrush(Colors.Black);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is SolidColorBrush brush)
            {
                // Color.ToString gives the #AARRGGBB form, so "#FF0000" comes back as "#FFFF0000".
                return brush.Color.ToString();
            }
            throw new NotImplementedException();
        }
    }
}
