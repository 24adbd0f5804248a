/*
 * Contains WPF converters that turn bound values into a Visibility. The first converter collapses
 * an element for the USA proxy type when given the "NotUSA" parameter. The second shows or hides
 * an element depending on whether a city list contains a "random" location and whether the
 * parameter is "True". Both converters work one way only, and ConvertBack throws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using Microsoft.Win32;

namespace ObsaVan.Services
{
    using Enum;
    using Models;
    using System;
    using System.Collections.Generic;
    using System.Windows.Data;

    public class ProxyTypeToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, 
            System.Globalization.CultureInfo culture)
        {
            // Any other value or parameter leaves the element visible, so only the pair of USA and
            // "NotUSA" collapses it.
            if (value is BuyProxyType proxyType)
            {
                var param = parameter as string;
                if (param == "NotUSA")
                {
                    return proxyType == BuyProxyType.USA ? Visibility.Collapsed : Visibility.Visible;
                }
            }
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, 
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class RandomToVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, 
            System.Globalization.CultureInfo culture)
        {
            try
            {
                // Fewer than two bound values, a first value that is not a city sequence, or any
                // exception collapses the element.
                if (values.Length < 2)
                    return Visibility.Collapsed;

                var datacenters = values[0] as IEnumerable<DatacenterUnlimitedBandwidthModel.City>;
                var isLoading = values[1];
                
                if (datacenters == null)
                    return Visibility.Collapsed;

                // ToLower makes the match ignore case, and a city with a null Location does not
                // match.
                bool hasRandomLocation = datacenters.Any(city => 
                    city.Location?.ToLower() == "random");
                
                bool isNoGeoParameter = parameter != null && parameter.ToString() == "True";
                
                // The element is visible when the flag and the list agree. Parameter "True" with a
                // random city gives Visible, "True" without one gives Collapsed, and no parameter
                // with no random city gives Visible.
                return (isNoGeoParameter == hasRandomLocation) ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
                return Visibility.Collapsed;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, 
            System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
