/*
 * Joins a credential and its HTTP and SOCKS5 ports into one display string for a WPF
 * multi-binding; converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using ObsaVan.Models;
using ObsaVan.Services;
using static ObsaVan.Models.ManageRoationResidentalProxyModel;

namespace ObsaVan.Services
{
    public class ProxyPortConverter : IMultiValueConverter
    {
        /// <summary>
        /// Reads values in order: credential, HTTP port, SOCKS5 port. Null or empty ports are left
        /// out, so "cred", 8080, null gives "cred HTTP: 8080", and Trim drops the leading space
        /// when the credential is empty.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var fullCredential = values[0] as string;
            var httpPort = values[1]?.ToString();
            var socksPort = values[2]?.ToString();

            string httpPart = !string.IsNullOrEmpty(httpPort) ? " HTTP: " + httpPort : "";
            string socksPart = !string.IsNullOrEmpty(socksPort) ? " SOCKS5: " + socksPort : "";

            return (fullCredential + httpPart + socksPart).Trim();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
